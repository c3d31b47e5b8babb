/*
 * USPS token contract: exchange an authorization code, refresh a token, get a shared token by
 * name, and save and read payment tokens.
 */
using MileTia.Common.Models;

namespace MileTia.Common.Interfaces;

public interface IUspsTokenProcessor
{
    Task<GetTokenResponse> GetTokenByAuthCode(GetTokenRequest getTokenRequest);
    Task<IResult<GetTokenResponse>> GetTokenRefresh(GetTokenRequest getTokenRequest);
    Task<IResult<GetTokenResponse>> GetTokenRefreshAndSave(GetTokenRequest getTokenRequest);
    Task<IResult<PaymentToken>> GetUspsPaymentToken(string tokenName);
    Task<IResult> SavePaymentToken(string key, PaymentToken paymentToken);
}
