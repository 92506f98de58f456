#nullable disable
namespace Privobex.DependencyScan
{
    /// <summary>
    /// A package found by a dependency scan.
    /// </summary>
    public sealed class DependentPackage
    {
        public string Group { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
