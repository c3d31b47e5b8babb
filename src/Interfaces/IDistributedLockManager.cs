/*
 * Creates a named distributed lock that callers dispose of to release it.
 */
using RedLockNet;

namespace MileTia.Common.Interfaces;

public interface IDistributedLockManager
{
    Task<IRedLock> CreateLockAsync(string lockName);
}
