using System;

namespace Core.CoreOS.Library.CacheSystem
{
    /// <summary>
    /// Absent is zero, the default for an unset status.
    /// </summary>
    public enum CacheLineStatus
    {
        Absent, Loading, LoadFailed, LoadSuccess
    }

    public interface IGMCacheHandler<TKey, TUserObject> where TUserObject : class    // Important: this class must be referentially transparent
    {
        /// <summary>
        /// The continuation receives either a success or a failure result and must handle both.
        /// </summary>
        void FetchAsyncThen(TKey key, Action<GMResult<TUserObject>> continuationOnceLoadedOrFailed);
        void NotifyRegistered(TKey key, GMResult<TUserObject> result);
        bool VetoEject(TKey key, TUserObject userObject);
        void Eject(TKey key, TUserObject userObject);           // global cleanup - e.g. a texture
    }
}
