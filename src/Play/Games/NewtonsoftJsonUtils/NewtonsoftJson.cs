/*
 * Supplies two shared Newtonsoft.Json settings objects that map member names to snake_case, one
 * compact and one indented; each is built on its first read and then kept in its backing field.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Google.Play.Games.NewtonsoftJsonUtils;

internal static class NewtonsoftJson 
{
    private static JsonSerializerSettings? _snakeCaseSerializerSettings;

    /// <summary>
    /// With this resolver, a property named UserName is written as "user_name", and a key
    /// "user_name" binds to UserName when reading.
    /// </summary>
    public static JsonSerializerSettings SnakeCaseSerializerSettings => _snakeCaseSerializerSettings ??= new JsonSerializerSettings()
    {
        ContractResolver = new DefaultContractResolver()
        {
            NamingStrategy = new SnakeCaseNamingStrategy()
        }
    };
    
    private static JsonSerializerSettings? _snakeCaseIndentedSerializerSettings;

    /// <summary>
    /// Same resolver as the compact settings, but the output is spread over indented lines.
    /// </summary>
    public static JsonSerializerSettings SnakeCaseIndentedSerializerSettings => _snakeCaseIndentedSerializerSettings ??= new JsonSerializerSettings()
    {
        ContractResolver = new DefaultContractResolver()
        {
            NamingStrategy = new SnakeCaseNamingStrategy()
        },
        Formatting = Formatting.Indented
    };
}
