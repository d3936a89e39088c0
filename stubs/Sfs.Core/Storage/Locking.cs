// Stand-in of ATX's locking service: the service locator's ILockingService, else a lock that does nothing.
using System;

namespace Sfs.Core.Document
{
    public interface ILockingService
    {
        IDisposable AcquireLock(string name, string purpose);
    }

    public sealed class NullLockingService : ILockingService
    {
        public IDisposable AcquireLock(string name, string purpose)
        {
            return new NoLock();
        }

        private sealed class NoLock : IDisposable
        {
            public void Dispose() { }
        }
    }

    public static class LockingService
    {
        private static readonly ILockingService Fallback = new NullLockingService();

        /// <summary>The ILockingService the service locator gives; NullLockingService when it gives none or fails.</summary>
        public static ILockingService Current
        {
            get
            {
                try
                {
                    return CommonServiceLocator.ServiceLocator.Current.GetInstance<ILockingService>() ?? Fallback;
                }
                catch (Exception)
                {
                    return Fallback;
                }
            }
        }
    }
}
