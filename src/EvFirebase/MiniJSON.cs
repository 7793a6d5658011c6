// JSON text to and from plain values (Dictionary<string,object>, List<object>, long, double, string, bool, null),
// handed on to Newtonsoft.Json.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvFirebase.MiniJSON
{
    /// <summary>
    /// Parsed values can be handed straight back to Serialize.
    /// </summary>
    public static class Json
    {
        /// <summary>Null for null or malformed text. Strings stay strings (no date parsing).</summary>
        public static object Deserialize(string json)
        {
            // Lets a null string through as null instead of giving it to the reader.
            if (json == null)
                return null;
            try
            {
                return Plain(JToken.ReadFrom(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None }));
            }
            catch (JsonException)
            {
                // The JSON text "null" also gives null, so the result alone cannot tell it from
                // bad input.
                return null;
            }
        }

        /// <summary>
        /// Uses Newtonsoft's default settings.
        /// </summary>
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Walks the token tree recursively; for example {"a":[1,2.5,"x"]} becomes a dictionary
        /// whose "a" is a list of 1L, 2.5d and "x".
        /// </summary>
        static object Plain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (var prop in ((JObject)token).Properties())
                        dict[prop.Name] = Plain(prop.Value);
                    return dict;
                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (var item in token)
                        list.Add(Plain(item));
                    return list;
                case JTokenType.Integer: return (long)token;
                case JTokenType.Float: return (double)token;
                case JTokenType.String: return (string)token;
                case JTokenType.Boolean: return (bool)token;
                // JSON null, and any token type not listed above, becomes null.
                default: return null;
            }
        }
    }
}
