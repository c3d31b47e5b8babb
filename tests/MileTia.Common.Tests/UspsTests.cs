/*
 * USPS token pairs and payment tokens through AddTokenProcessor, against the stand-in and a real
 * Redis.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using MileTia.Common.Interfaces;
using MileTia.Common.Models;
using MileTia.Common.Utilities;

namespace MileTia.Common.Tests;

/// <summary>
/// Tests here share the Servers fixture with the other "servers" tests and run one after another
/// with them.
/// </summary>
[Collection("servers")]
public class UspsTests(Servers servers)
{
    /// <summary>
    /// The same redirect is used to obtain the authorization code and to exchange it, since an
    /// OAuth code exchange carries the redirect the code was issued for.
    /// </summary>
    private const string Redirect = "http://localhost/callback";

    [Fact]
    public async Task AuthorizationCodeGivesATokenPair()
    {
        GetTokenResponse pair = await Pair();
        Assert.NotEmpty(pair.AccessToken!);
        Assert.NotEmpty(pair.RefreshToken!);
    }

    [Fact]
    public async Task RefreshGivesANewTokenAndABadRefreshTokenAFailedResult()
    {
        using ServiceProvider provider = servers.Provider();
        IUspsTokenProcessor usps = provider.GetRequiredService<IUspsTokenProcessor>();
        GetTokenResponse pair = await Pair();
        IResult<GetTokenResponse> refreshed = await usps.GetTokenRefresh(Request(pair.RefreshToken));
        Assert.True(refreshed.Succeeded);
        Assert.NotEqual(pair.AccessToken, refreshed.Data!.AccessToken);

        // An unknown refresh token is turned into a failed result rather than an exception. Its
        // single message carries the OAuth "invalid_grant" error code.
        IResult<GetTokenResponse> refused = await usps.GetTokenRefresh(Request("unknown"));
        Assert.False(refused.Succeeded);
        Assert.Contains("invalid_grant", refused.Messages.Single());
    }

    [Fact]
    public async Task SharedTokenIsCachedEncryptedInRedisAndForceNewFetchesAgain()
    {
        GetTokenRequest request = Request((await Pair()).RefreshToken);
        request.TokenName = "shared";
        using ServiceProvider first = servers.Provider("usps:"), second = servers.Provider("usps:");

        GetTokenResponse token = (await first.GetRequiredService<IUspsTokenProcessor>().GetTokenRefreshAndSave(request)).Data!;
        Assert.NotEmpty(token.AccessToken!);
        // The refresh token must outlive the access token, or a later refresh would have nothing
        // valid to use.
        Assert.True(token.RefreshTokenExpiresAt > token.ExpiresAt);
        // The cache key ends in the request's TokenName, "shared".
        string cached = (await first.GetRequiredService<IDistributedCache>().GetStringAsync(":Test:PostalSharedToken:shared"))!;
        // The plaintext access token does not appear in the cached string, so the entry is stored
        // encrypted.
        Assert.DoesNotContain(token.AccessToken!, cached);
        // A second provider with an empty in-process store returns the same access token, which it
        // can only get from Redis.
        Assert.Equal(token.AccessToken, (await second.GetRequiredService<IUspsTokenProcessor>().GetTokenRefreshAndSave(request)).Data!.AccessToken);

        // With ForceNew, a fresh provider fetches a new token even though Redis holds a valid one.
        request.ForceNew = true;
        using ServiceProvider third = servers.Provider("usps:");
        Assert.NotEqual(token.AccessToken, (await third.GetRequiredService<IUspsTokenProcessor>().GetTokenRefreshAndSave(request)).Data!.AccessToken);
    }

    [Fact]
    public async Task CachedTokenWhoseAccessTokenExpiredIsRefreshedAtTheCallersTokenUri()
    {
        // The entry is encrypted with the fixture's key and IV, so the processor can decrypt the
        // seeded refresh token.
        AESKey key = new() { Key = Servers.CryptoKey, IV = Servers.CryptoIV };
        GetTokenResponse pair = await Pair();
        using ServiceProvider provider = servers.Provider("usps-expired:"), other = servers.Provider("usps-expired:");
        IDistributedCache cache = provider.GetRequiredService<IDistributedCache>();
        // The access token in this entry expired a minute ago, while the refresh token from a real
        // pair is still valid.
        await cache.SetStringAsync(":Test:PostalSharedToken:expired", JsonUtility<GetTokenResponse>.Serialize(new GetTokenResponse
        {
            AccessToken = CryptoUtility.Encrypt(key, "stale"), ExpiresAt = DateTime.UtcNow.AddMinutes(-1),
            RefreshToken = CryptoUtility.Encrypt(key, pair.RefreshToken!), RefreshTokenExpiresAt = pair.RefreshTokenExpiresAt
        }));

        // The request carries no refresh token, so a new access token can only come from
        // refreshing with the cached one at this request's TokenUri.
        GetTokenRequest request = Request(null);
        request.TokenName = "expired";
        GetTokenResponse token = (await provider.GetRequiredService<IUspsTokenProcessor>().GetTokenRefreshAndSave(request)).Data!;
        Assert.NotEmpty(token.AccessToken!);
        Assert.NotEqual("stale", token.AccessToken);
        // The refresh token's expiry is taken over from the cached entry rather than replaced.
        Assert.Equal(pair.RefreshTokenExpiresAt, token.RefreshTokenExpiresAt);
        // Another provider gets the same new token, which shows the refreshed result was written
        // back to Redis.
        Assert.Equal(token.AccessToken, (await other.GetRequiredService<IUspsTokenProcessor>().GetTokenRefreshAndSave(request)).Data!.AccessToken);
    }

    [Fact]
    public async Task SavedPaymentTokenIsFoundByName()
    {
        using ServiceProvider provider = servers.Provider("payment:"), other = servers.Provider("payment:");
        IUspsTokenProcessor usps = provider.GetRequiredService<IUspsTokenProcessor>();
        Assert.True((await usps.SavePaymentToken("main", new PaymentToken { PaymentAuthorizationToken = "pay", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5) })).Succeeded);

        // The token is read twice from this provider and once from another with the same prefix,
        // so it is found by name both locally and through Redis.
        Assert.Equal("pay", (await usps.GetUspsPaymentToken("main")).Data!.PaymentAuthorizationToken);
        Assert.Equal("pay", (await usps.GetUspsPaymentToken("main")).Data!.PaymentAuthorizationToken);
        Assert.Equal("pay", (await other.GetRequiredService<IUspsTokenProcessor>().GetUspsPaymentToken("main")).Data!.PaymentAuthorizationToken);
    }

    [Fact]
    public async Task ExpiredPaymentTokenIsNotSaved()
    {
        using ServiceProvider provider = servers.Provider("payment:");
        // A payment token whose ExpiresAtUtc is already past is refused with one message. It is
        // then not found by name.
        IResult saved = await provider.GetRequiredService<IUspsTokenProcessor>().SavePaymentToken("old",
            new PaymentToken { PaymentAuthorizationToken = "pay", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1) });
        Assert.False(saved.Succeeded);
        Assert.NotEmpty(saved.Messages.Single());
        Assert.Null((await provider.GetRequiredService<IUspsTokenProcessor>().GetUspsPaymentToken("old")).Data);
    }

    /// <summary>
    /// Builds a request for the token endpoint under servers.StubUrl. A null refreshToken suits the
    /// code exchange and the seeded-cache case.
    /// </summary>
    private GetTokenRequest Request(string? refreshToken)
    {
        return new GetTokenRequest
        {
            TokenUri = servers.StubUrl + "usps/token", ClientId = "usps-client", ClientSecret = "usps-secret", RefreshToken = refreshToken
        };
    }

    /// <summary>
    /// A fresh provider each call means no cached token is reused. Every pair comes from a new
    /// authorization code exchanged at the token endpoint.
    /// </summary>
    private async Task<GetTokenResponse> Pair()
    {
        using ServiceProvider provider = servers.Provider();
        GetTokenRequest request = Request(null);
        request.RedirectUri = Redirect;
        request.AuthCode = await servers.AuthorizationCode("usps", "usps-client", Redirect);
        return await provider.GetRequiredService<IUspsTokenProcessor>().GetTokenByAuthCode(request);
    }
}
