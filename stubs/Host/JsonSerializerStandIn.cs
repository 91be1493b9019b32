// Stand-in for Umbraco.Cms.Infrastructure's JSON serializers (Umbraco 13, not served here), over System.Text.Json.
using System.Text.Json;
using System.Text.Json.Nodes;
using Umbraco.Cms.Core.Serialization;

namespace Umbraco.Cms.StandIn;

public class JsonSerializerStandIn : IConfigurationEditorJsonSerializer
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public string Serialize(object input) => JsonSerializer.Serialize(input, Options);

    public T Deserialize<T>(string input) => JsonSerializer.Deserialize<T>(input, Options);

    public T DeserializeSubset<T>(string input, string key)
    {
        var subset = JsonNode.Parse(input)?[key];
        return subset is null ? default : subset.Deserialize<T>(Options);
    }
}
