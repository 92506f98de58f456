/*
 * A tile control that exposes a product and any content object as dependency properties, so XAML
 * can bind them.
 */
using System.Windows;
using TordeLin.Data;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for ProductTile.xaml
    /// </summary>
    public partial class ProductTile
    {
        /// <summary>
        /// Registered as attached, unlike ContentPanel, so it can also be set on other elements.
        /// The Product wrapper reads it from the tile itself.
        /// </summary>
        public static readonly DependencyProperty ProductProperty = DependencyProperty.RegisterAttached(nameof(Product), typeof(InstallableProduct), typeof(ProductTile));
        public static readonly DependencyProperty ContentPanelProperty = DependencyProperty.Register(nameof(ContentPanel), typeof(object), typeof(ProductTile));

        public ProductTile()
        {
            this.InitializeComponent();
        }

        public InstallableProduct Product
        {
            get { return (InstallableProduct)this.GetValue(ProductProperty); }
            set { this.SetValue(ProductProperty, value); }
        }
        public object ContentPanel
        {
            get { return this.GetValue(ContentPanelProperty); }
            set { this.SetValue(ContentPanelProperty, value); }
        }
    }
}
