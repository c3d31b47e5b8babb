/*
 * In-process token store. A request's token is keyed by its TokenUri and ClientId; other tokens
 * by the caller's key. A token is returned only until it expires. The store keeps its own copy of
 * what is saved and hands out a copy on each read, since callers encrypt and decrypt in place.
 */
using System.Collections.Concurrent;
using MileTia.Common.Interfaces;
using MileTia.Common.Models;

namespace MileTia.Common.Utilities;

public class TokenManager : ITokenManager
{
    private readonly ConcurrentDictionary<string, GetTokenResponse> tokens = new();
    private readonly ConcurrentDictionary<string, PaymentToken> paymentTokens = new();

    public PaymentToken? GetPaymentToken(string tokenKey)
    {
        return this.paymentTokens.TryGetValue(tokenKey, out PaymentToken? token) && DateTime.UtcNow < token.ExpiresAtUtc.ToUniversalTime()
            ? Copy(token)
            : null;
    }

    public GetTokenResponse? GetToken(GetTokenRequest getTokenRequest)
    {
        return GetToken(KeyOf(getTokenRequest));
    }

    public GetTokenResponse? GetToken(string tokenKey)
    {
        return this.tokens.TryGetValue(tokenKey, out GetTokenResponse? token) && DateTime.UtcNow < token.ExpiresAt?.ToUniversalTime()
            ? Copy(token)
            : null;
    }

    public void SaveToken(GetTokenRequest getTokenRequest, GetTokenResponse getTokenResponse)
    {
        SaveToken(KeyOf(getTokenRequest), getTokenResponse);
    }

    public void SaveToken(string tokenKey, GetTokenResponse getTokenResponse)
    {
        this.tokens[tokenKey] = Copy(getTokenResponse);
    }

    public void SaveToken(string tokenKey, PaymentToken paymentToken)
    {
        this.paymentTokens[tokenKey] = Copy(paymentToken);
    }

    private static string KeyOf(GetTokenRequest getTokenRequest)
    {
        return getTokenRequest.TokenUri + "|" + getTokenRequest.ClientId;
    }

    private static GetTokenResponse Copy(GetTokenResponse token)
    {
        return new GetTokenResponse
        {
            AccessToken = token.AccessToken,
            ExpiresAt = token.ExpiresAt,
            RefreshToken = token.RefreshToken,
            RefreshTokenExpiresAt = token.RefreshTokenExpiresAt
        };
    }

    private static PaymentToken Copy(PaymentToken token)
    {
        return new PaymentToken { PaymentAuthorizationToken = token.PaymentAuthorizationToken, ExpiresAtUtc = token.ExpiresAtUtc };
    }
}
