/*
 * In-process token store for carrier token pairs and payment tokens, keyed by request or by key
 * string. The USPS processor keeps encrypted values in it.
 */
using MileTia.Common.Models;

namespace MileTia.Common.Interfaces;

public interface ITokenManager
{
    PaymentToken? GetPaymentToken(string tokenKey);
    GetTokenResponse? GetToken(GetTokenRequest getTokenRequest);
    GetTokenResponse? GetToken(string tokenKey);
    void SaveToken(GetTokenRequest getTokenRequest, GetTokenResponse getTokenResponse);
    void SaveToken(string tokenKey, GetTokenResponse getTokenResponse);
    void SaveToken(string tokenKey, PaymentToken paymentToken);
}
