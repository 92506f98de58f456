/*
 * Checks that a list of dependent packages goes through the source-generated JSON context and
 * reads back with the same name and version.
 */
using System.Linq;
using System.Text.Json;
using Privobex.DependencyScan;
using Xunit;

namespace Privobex.Tests
{
    public class DependencyScanTests
    {
        [Fact]
        public void PackagesRoundTripAndNullsAreLeftOut()
        {
            var packages = new[] { new DependentPackage { Name = "lib", Version = "1.2.0" } };
            var json = JsonSerializer.Serialize(packages, JsonContext.Default.IEnumerableDependentPackage);
            // Group is never set, so its absence shows that null properties are left out of the
            // output rather than written as null.
            Assert.DoesNotContain("Group", json);
            var back = JsonSerializer.Deserialize(json, JsonContext.Default.IEnumerableDependentPackage).Single();
            Assert.Equal(("lib", "1.2.0"), (back.Name, back.Version));
        }
    }
}
