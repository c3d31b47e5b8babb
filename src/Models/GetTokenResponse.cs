/*
 * Token pair with absolute UTC expiry times, built either from epoch-millisecond issue times plus
 * lifetimes in seconds, or from a lifetime counted from now.
 */
namespace MileTia.Common.Models;

public class GetTokenResponse
{
    public GetTokenResponse()
    {
        
    }

    public GetTokenResponse(string token,long tokenIssuedAt,int expiresIn,string? refreshToken = null,long refreshTokenIssuedAt = default, int refreshTokenExpiresIn = default)
    {
        AccessToken = token;
        DateTime dateTime = DateTime.UnixEpoch;
        
        // Issue times are in milliseconds and lifetimes in seconds. For example, tokenIssuedAt
        // 1,000,000 and expiresIn 3600 give 16 min 40 s after the Unix epoch plus one hour, which
        // is 1 h 16 min 40 s after it.
        ExpiresAt = dateTime.AddMilliseconds(tokenIssuedAt).AddSeconds(expiresIn);
        RefreshToken = refreshToken;
        // With both refresh arguments left at zero, RefreshTokenExpiresAt becomes the Unix epoch
        // itself, not null.
        RefreshTokenExpiresAt = dateTime.AddMilliseconds(refreshTokenIssuedAt).AddSeconds(refreshTokenExpiresIn);
    }

    /// <summary>
    /// Sets only the access token and an expiry counted from now; RefreshToken and
    /// RefreshTokenExpiresAt stay null.
    /// </summary>
    public GetTokenResponse(string token,int expiresIn)
    {
        AccessToken = token;
        ExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn);
    }

    public GetTokenResponse(OAuth2Response response)
        : this(response.access_token,response.issued_at,response.expires_in,response.refresh_token,response.refresh_token_issued_at,response.refresh_token_expires_in)
    {
        
    }

    public string? AccessToken { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? RefreshTokenExpiresAt { get; set; }
}
