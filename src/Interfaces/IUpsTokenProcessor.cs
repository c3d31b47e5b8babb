/*
 * UPS token contract: get a token, exchange an authorization code, or refresh an existing token.
 */
using MileTia.Common.Models;

namespace MileTia.Common.Interfaces;

public interface IUpsTokenProcessor
{
    Task<GetTokenResponse> GetToken(GetTokenRequest getTokenRequest);
    Task<GetTokenResponse> GetTokenByAuthCode(GetTokenRequest getTokenRequest);
    Task<GetTokenResponse> RefreshToken(GetTokenRequest getTokenRequest);
}
