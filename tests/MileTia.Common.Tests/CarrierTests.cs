/*
 * UPS, FedEx and PSV tokens through AddTokenProcessor, against the stand-in and a real Redis.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using MileTia.Common.Interfaces;
using MileTia.Common.Models;
using MileTia.Common.Utilities;

namespace MileTia.Common.Tests;

[Collection("servers")]
public class CarrierTests(Servers servers)
{
    private const string Redirect = "http://localhost/callback";

    [Fact]
    public async Task UpsTokenIsReusedAndARefusalReportsTheUpsError()
    {
        GetTokenRequest request = new() { TokenUri = servers.StubUrl + "ups/token", ClientId = "ups-client", ClientSecret = "ups-secret" };
        using ServiceProvider provider = servers.Provider();
        IUpsTokenProcessor ups = provider.GetRequiredService<IUpsTokenProcessor>();
        GetTokenResponse first = await ups.GetToken(request);
        Assert.NotEmpty(first.AccessToken!);
        Assert.Equal(first.AccessToken, (await ups.GetToken(request)).AccessToken);

        request.ClientSecret = "wrong";
        using ServiceProvider other = servers.Provider();
        // ThrowsAsync needs the exact type Exception here, not a subclass, unlike the FedEx and
        // PSV refusals below, which expect HttpRequestException.
        Exception refused = await Assert.ThrowsAsync<Exception>(() => other.GetRequiredService<IUpsTokenProcessor>().GetToken(request));
        Assert.Equal("UPS Authorization Failed: Code: 250003: Invalid Authentication Information.", refused.Message);
    }

    [Fact]
    public async Task UpsAuthorizationCodeGivesATokenPair()
    {
        GetTokenResponse pair = await UpsPair();
        Assert.NotEmpty(pair.AccessToken!);
        Assert.NotEmpty(pair.RefreshToken!);
        Assert.True(pair.RefreshTokenExpiresAt > pair.ExpiresAt);
    }

    [Fact]
    public async Task UpsRefreshGoesToTheRefreshEndpoint()
    {
        GetTokenResponse pair = await UpsPair();
        using ServiceProvider provider = servers.Provider();
        GetTokenResponse refreshed = await provider.GetRequiredService<IUpsTokenProcessor>().RefreshToken(new GetTokenRequest
        {
            TokenUri = servers.StubUrl + "ups/token", ClientId = "ups-client", ClientSecret = "ups-secret", RefreshToken = pair.RefreshToken
        });
        Assert.NotEqual(pair.AccessToken, refreshed.AccessToken);
        Assert.Equal(pair.RefreshToken, refreshed.RefreshToken);
    }

    [Fact]
    public async Task FedExTokenIsReusedAndARefusalThrows()
    {
        GetTokenRequest request = new() { TokenUri = servers.StubUrl + "fedex/token", ClientId = "fedex-client", ClientSecret = "fedex-secret" };
        using ServiceProvider provider = servers.Provider();
        IFedExTokenProcessor fedEx = provider.GetRequiredService<IFedExTokenProcessor>();
        GetTokenResponse first = await fedEx.GetToken(request);
        Assert.NotEmpty(first.AccessToken!);
        Assert.Equal(first.AccessToken, (await fedEx.GetToken(request)).AccessToken);

        request.ClientSecret = "wrong";
        using ServiceProvider other = servers.Provider();
        await Assert.ThrowsAsync<HttpRequestException>(() => other.GetRequiredService<IFedExTokenProcessor>().GetToken(request));
    }

    [Fact]
    public async Task PsvTokenIsSharedEncryptedThroughRedisAndRenewedWhenTheUserNameExistsAndARefusalThrows()
    {
        AESKey key = new() { Key = Servers.CryptoKey, IV = Servers.CryptoIV };
        // The password goes in encrypted with the same key and IV that Provider configures, so the
        // processor can read it back.
        GetTokenRequest request = new() { TokenUri = servers.StubUrl + "psv/token", ClientId = "psv-user", ClientSecret = CryptoUtility.Encrypt(key, "psv-password") };
        using ServiceProvider first = servers.Provider("psv:"), second = servers.Provider("psv:"), emptyCache = servers.Provider("psv-empty:");

        string token = (await first.GetRequiredService<IPsvTokenProcessor>().GetToken(request)).AccessToken!;
        Assert.Equal(token, (await first.GetRequiredService<IPsvTokenProcessor>().GetToken(request)).AccessToken);
        // A separate provider gets the same token only through the shared Redis cache of the psv:
        // instance.
        Assert.Equal(token, (await second.GetRequiredService<IPsvTokenProcessor>().GetToken(request)).AccessToken);
        // The cached entry must not hold the token's plain text.
        Assert.DoesNotContain(token, await first.GetRequiredService<IDistributedCache>().GetStringAsync(":PsvToken:psv-user"));

        // The user still holds a live token at the server: "user name exists", then delete and retry.
        string renewed = (await emptyCache.GetRequiredService<IPsvTokenProcessor>().GetToken(request)).AccessToken!;
        Assert.NotEqual(token, renewed);
        // The first provider's stored token no longer validates, so it gets a new one too.
        Assert.NotEqual(token, (await first.GetRequiredService<IPsvTokenProcessor>().GetToken(request)).AccessToken);

        request.ClientSecret = CryptoUtility.Encrypt(key, "wrong");
        using ServiceProvider refused = servers.Provider("psv-refused:");
        await Assert.ThrowsAsync<HttpRequestException>(() => refused.GetRequiredService<IPsvTokenProcessor>().GetToken(request));
    }

    private async Task<GetTokenResponse> UpsPair()
    {
        using ServiceProvider provider = servers.Provider();
        return await provider.GetRequiredService<IUpsTokenProcessor>().GetTokenByAuthCode(new GetTokenRequest
        {
            TokenUri = servers.StubUrl + "ups/token", ClientId = "ups-client", ClientSecret = "ups-secret",
            RedirectUri = Redirect, AuthCode = await servers.AuthorizationCode("ups", "ups-client", Redirect)
        });
    }
}
