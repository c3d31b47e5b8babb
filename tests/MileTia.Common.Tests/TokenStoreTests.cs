/*
 * The shared parts the processors rest on: registration, the in-process token store and the
 * named Redis lock.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using MileTia.Common.Interfaces;
using MileTia.Common.Models;
using StackExchange.Redis;

namespace MileTia.Common.Tests;

/// <summary>
/// Tests in the "servers" collection share one Servers fixture, and xUnit runs the tests of one
/// collection one after another, never in parallel with each other.
/// </summary>
[Collection("servers")]
public class TokenStoreTests(Servers servers)
{
    /// <summary>
    /// Each service is resolved from a scope. The token manager resolves to the same instance from
    /// the root provider and from the scope, so one in-process store serves every scope of a
    /// provider.
    /// </summary>
    [Fact]
    public async Task AddTokenProcessorRegistersEverythingOverRedis()
    {
        using ServiceProvider provider = servers.Provider("registered:");
        using IServiceScope scope = provider.CreateScope();
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IUpsTokenProcessor>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IFedExTokenProcessor>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IPsvTokenProcessor>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IUspsTokenProcessor>());
        Assert.Same(provider.GetRequiredService<ITokenManager>(), scope.ServiceProvider.GetRequiredService<ITokenManager>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IDistributedLockManager>());

        // The prefix given to Provider appears in front of the Redis key. That shows the
        // distributed cache writes to the Redis at servers.RedisConnection under that instance
        // prefix.
        await scope.ServiceProvider.GetRequiredService<IDistributedCache>().SetStringAsync("key", "value");
        using ConnectionMultiplexer redis = await ConnectionMultiplexer.ConnectAsync(servers.RedisConnection);
        Assert.True(await redis.GetDatabase().KeyExistsAsync("registered:key"));
    }

    [Fact]
    public void TokenStoreHandsOutCopiesUntilExpiry()
    {
        using ServiceProvider provider = servers.Provider();
        ITokenManager store = provider.GetRequiredService<ITokenManager>();
        GetTokenRequest request = new() { TokenUri = "http://127.0.0.1/token", ClientId = "a" };
        GetTokenResponse saved = new("access", 60);
        store.SaveToken(request, saved);
        // Changing the object after saving must not reach the store, so SaveToken keeps its own
        // copy.
        saved.AccessToken = "changed";
        // Likewise, a token returned by GetToken is a copy, and editing it leaves the stored one
        // intact.
        store.GetToken(request)!.AccessToken = "changed too";
        Assert.Equal("access", store.GetToken(request)!.AccessToken);
        // Same TokenUri but ClientId "b" finds nothing, so the store key depends on ClientId as
        // well.
        Assert.Null(store.GetToken(new GetTokenRequest { TokenUri = request.TokenUri, ClientId = "b" }));

        // A negative lifetime makes the token already expired, so GetToken returns null rather
        // than a stale token.
        store.SaveToken("expired", new GetTokenResponse("access", -1));
        Assert.Null(store.GetToken("expired"));

        store.SaveToken("payment", new PaymentToken { PaymentAuthorizationToken = "p", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(1) });
        store.GetPaymentToken("payment")!.PaymentAuthorizationToken = "changed";
        Assert.Equal("p", store.GetPaymentToken("payment")!.PaymentAuthorizationToken);
        // Payment tokens follow the same rule through ExpiresAtUtc, here one second in the past.
        store.SaveToken("old payment", new PaymentToken { PaymentAuthorizationToken = "p", ExpiresAtUtc = DateTime.UtcNow.AddSeconds(-1) });
        Assert.Null(store.GetPaymentToken("old payment"));
    }

    [Fact]
    public async Task TwoHoldersOfOneNamedLockDoNotOverlap()
    {
        using ServiceProvider provider = servers.Provider();
        IDistributedLockManager locks = provider.GetRequiredService<IDistributedLockManager>();
        await using var first = await locks.CreateLockAsync("shared");
        Assert.True(first.IsAcquired);

        // The second request is started but not awaited. Still being incomplete after 500 ms shows
        // it waits while the first holder keeps the lock.
        Task<RedLockNet.IRedLock> second = locks.CreateLockAsync("shared");
        await Task.Delay(500);
        Assert.False(second.IsCompleted);
        // Releasing the first lock lets the waiting request finish with an acquired lock.
        await first.DisposeAsync();
        await using var secondLock = await second;
        Assert.True(secondLock.IsAcquired);
    }
}
