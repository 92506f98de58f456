using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable disable
namespace Privobex.DependencyScan
{
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    )]
    [JsonSerializable(typeof(DependentPackage))]
    [JsonSerializable(typeof(IEnumerable<DependentPackage>))]
    sealed partial class JsonContext : JsonSerializerContext
    {
    }
}
