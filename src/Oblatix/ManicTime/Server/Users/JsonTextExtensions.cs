using System.Text.Json.Nodes;

namespace Oblatix.ManicTime.Server.Users;

public static class JsonTextExtensions
{
    /// <summary>
    /// Sets a key of a JSON object text (null, empty or "null" text is an empty object) and returns
    /// the new text.
    /// </summary>
    public static string SetKeyValue(this string json, string key, string value)
    {
        var values = (string.IsNullOrEmpty(json) ? null : JsonNode.Parse(json) as JsonObject) ?? new JsonObject();
        values[key] = value;
        return values.ToJsonString();
    }
}
