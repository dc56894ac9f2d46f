/*
 * Holds an optional scope list, serialized by Newtonsoft.Json as "scopes".
 */
using Newtonsoft.Json;


namespace Google.Hpe.Service.Accounts.Auth
{
    /// <summary>
    /// Record equality compares the array by reference, not by contents.
    /// </summary>
    public record struct DefaultAccessTokenScopes(
        [property: JsonProperty(PropertyName = "scopes")]
        string[]? Scopes = null);

}
