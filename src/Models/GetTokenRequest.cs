/*
 * Token request that a caller hands to a carrier token processor: client credentials, the token
 * endpoint, an authorization code or refresh token, the shared token's name and whether to force
 * a new one.
 */
namespace MileTia.Common.Models;

public class GetTokenRequest
{
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? TokenUri { get; set; }
    public string? AuthCode { get; set; }
    public string? RedirectUri { get; set; }
    public string? RefreshToken { get; set; }
    public string? TokenName { get; set; }
    public bool ForceNew { get; set; }
}
