using Newtonsoft.Json;

namespace Shared.Json
{
    /// <summary>
    /// The name the proxy code uses (Json.Serializer); forwards to Shared.Utility.Json.Serializer.
    /// </summary>
    public static class Serializer
    {
        public static T ToObject<T>(string json, JsonSerializerSettings settings = null) =>
            Utility.Json.Serializer.ToObject<T>(json, settings);

        public static string ToJson(object value) => Utility.Json.Serializer.ToJson(value);
    }
}
