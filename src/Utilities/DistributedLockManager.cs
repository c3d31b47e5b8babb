/*
 * Named distributed locks through RedLock.net over the Redis server at RedisCache:ConnectionString.
 * CreateLockAsync waits a bounded time for the lock; disposing of the lock releases it.
 */
using Microsoft.Extensions.Configuration;
using MileTia.Common.Interfaces;
using RedLockNet;
using RedLockNet.SERedis;
using RedLockNet.SERedis.Configuration;
using StackExchange.Redis;

namespace MileTia.Common.Utilities;

public class DistributedLockManager : IDistributedLockManager
{
    private static readonly TimeSpan Expiry = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Retry = TimeSpan.FromMilliseconds(100);

    private readonly RedLockFactory redLockFactory;

    public DistributedLockManager(IConfiguration configuration)
    {
        ConnectionMultiplexer connection = ConnectionMultiplexer.Connect(configuration["RedisCache:ConnectionString"]!);
        this.redLockFactory = RedLockFactory.Create(new List<RedLockMultiplexer> { connection });
    }

    public Task<IRedLock> CreateLockAsync(string lockName)
    {
        return this.redLockFactory.CreateLockAsync(lockName, Expiry, Wait, Retry);
    }
}
