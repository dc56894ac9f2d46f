/*
 * Wraps two Newtonsoft.Json.Linq lookups so that any exception becomes a null return, and callers
 * check for null instead of catching.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Hpe.Service.Accounts.Auth
{
    public static class JObjectUtils
    {
        public static JObject TryParse(string json)
        {
            try
            {
                return JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }

        public static string TryGetStringValue(JObject obj, string key)
        {
            try
            {
                // A missing key, or a value that won't convert to a string, ends in null.
                return obj[key].Value<string>();
            }
            catch
            {
                return null;
            }
        }
    }
}
