/*
 * Renders log text as a colored monospace document. Setting LogText rebuilds the whole
 * FlowDocument. Each line's color follows the most recent level prefix, so continuation lines keep
 * the color of the message they belong to.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for LogViewer.xaml
    /// </summary>
    public partial class LogViewer
    {
        public static readonly DependencyProperty LogTextProperty = DependencyProperty.Register(nameof(LogText), typeof(string), typeof(LogViewer), new PropertyMetadata(string.Empty, LogTextPropertyChanged));
        /// <summary>
        /// Matches an uppercase word and a colon at the start of the line after optional
        /// whitespace, such as "WARN: disk low", and captures the level.
        /// </summary>
        private static readonly LazyRegex MessageLevelRegex = new LazyRegex(@"^\s*(?<1>[A-Z]+):", RegexOptions.Compiled | RegexOptions.ExplicitCapture);

        public LogViewer()
        {
            InitializeComponent();
        }

        public string LogText
        {
            get { return (string)this.GetValue(LogTextProperty); }
            set { this.SetValue(LogTextProperty, value); }
        }

        private static void LogTextPropertyChanged(System.Windows.DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((LogViewer)d).docViewer.Document = BuildDocument(e.NewValue?.ToString());
        }

        private static FlowDocument BuildDocument(string logText)
        {
            // Splits only on Environment.NewLine, so lines separated by any other sequence stay
            // together. Empty lines are kept.
            var lines = (logText ?? string.Empty).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            var para = new Paragraph
            {
                FontFamily = new FontFamily("Consolas, Courier New"),
                TextAlignment = TextAlignment.Left,
                FontSize = 12
            };
            // Carried across iterations, so a line with no recognized prefix reuses the previous
            // line's brush.
            var brush = Brushes.DarkGray;

            foreach (var line in lines)
            {
                var match = MessageLevelRegex.Match(line);
                if (match.Success)
                {
                    // An uppercase prefix not listed here, such as "TRACE:", leaves the brush
                    // unchanged.
                    switch (match.Groups[1].Value)
                    {
                        case "DEBUG":
                            brush = Brushes.DarkGray;
                            break;
                        case "INFO":
                            brush = Brushes.Black;
                            break;
                        case "WARN":
                            brush = Brushes.Brown;
                            break;
                        case "ERROR":
                            brush = Brushes.DarkRed;
                            break;
                    }
                }
                else if (line.Trim().StartsWith("**"))
                {
                    brush = Brushes.Black;
                }

                para.Inlines.Add(new Run(line) { Foreground = brush });
                para.Inlines.Add(new LineBreak());
            }

            return new FlowDocument(para);
        }
    }
}
