/*
 * OAuth2 token endpoint response whose property names match its snake_case JSON fields.
 * GetTokenResponse reads the issued_at values as epoch milliseconds.
 */
namespace MileTia.Common.Models;

public class OAuth2Response
{
    public string? token_type { get; set; }
    public string? client_id { get; set; }
    public long issued_at { get; set; }
    public int expires_in { get; set; }
    public string? access_token { get; set; }
    public string? status { get; set; }
    public string? refresh_token { get; set; }
    public long refresh_token_issued_at { get; set; }
    public int refresh_token_expires_in { get; set; }
}
