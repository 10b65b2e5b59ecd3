using System;
using Newtonsoft.Json;

namespace Shared.Utility.Json
{
    /// <summary>
    /// JSON through Newtonsoft.Json, so the [DataContract]/[DataMember] and [JsonProperty]
    /// attributes of the contracts apply.
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// Null or empty JSON gives the type's default; malformed JSON throws FormatException.
        /// </summary>
        public static T ToObject<T>(string json, JsonSerializerSettings settings = null)
        {
            if (string.IsNullOrEmpty(json))
                return default(T);

            try
            {
                return JsonConvert.DeserializeObject<T>(json, settings);
            }
            catch (JsonException e)
            {
                throw new FormatException($"Invalid JSON for {typeof(T).Name}: {e.Message}", e);
            }
        }

        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
