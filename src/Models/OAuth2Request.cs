/*
 * OAuth2 token endpoint request, written to JSON under the same snake_case field names that
 * OAuth2Response reads.
 */
using System.Text.Json.Serialization;

namespace MileTia.Common.Models;

public class OAuth2Request
{
    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }

    [JsonPropertyName("client_secret")]
    public string? ClientSecret { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("grant_type")]
    public string? GrantType { get; set; }

    [JsonPropertyName("redirect_uri")]
    public string? RedirectUri { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }
}
