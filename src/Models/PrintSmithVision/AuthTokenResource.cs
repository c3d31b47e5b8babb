/*
 * Token resource returned on creation. It maps camelCase JSON fields to the credentials, the
 * creation and expiry times (kept as strings), a key and the token.
 */
using System.Text.Json.Serialization;
using MileTia.Common.Utilities;

namespace MileTia.Common.Models.PrintSmithVision;

public class AuthTokenResource
{
    [JsonPropertyName("apiUserName")]
    public string? ApiUserName { get; set; }

    [JsonPropertyName("apiUserPassword")]
    public string? ApiUserPassword { get; set; }

    [JsonPropertyName("createdTime")]
    public string? CreateTime { get; set; }
    
    [JsonPropertyName("expirationTime")]
    public string? ExpirationTime { get; set; }

    /// <summary>
    /// This binds only to a JSON field named exactly secretyKey.
    /// </summary>
    [JsonPropertyName("secretyKey")]
    public string? SecretyKey { get; set; }

    [JsonPropertyName("token")]
    public string? Token { get; set; }
}
