/*
 * Keeps one reference-counted native audio asset per file path, shared by every caller that asks
 * for that path, and moves it through unloaded, loading, loaded and unloading states. CreateAsset
 * adds a reference and reads stream properties. PrepareToPlay copies decoded bytes into unmanaged
 * memory and hands them to a YYAL group. FreeAsset drops a reference. A load or unload finishes
 * only when GroupDidLoad or GroupDidUnload is called, which sets the state that the async wait
 * loops poll every 10 ms. PlaybackEnded unloads an asset whose handle has stopped playing, and
 * RefreshAsset rereads properties when the file on disk has a newer write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Core.CoreOS.Audio.YYAL
{
    public class AssetManager
    {              
        /// <summary>
        /// Registered with YYAL once, when the class is first used.
        /// </summary>
        static readonly int defaultAudioGroupHandle = YYAL.GroupCreate("audiogroup_default");
        
        /// <summary>
        /// The moves into Loaded and Unloaded come from GroupDidLoad and GroupDidUnload; the
        /// methods below only enter Loading and Unloading and then wait.
        /// </summary>
        enum LoadState { Unloaded, Loading, Loaded, Unloading }
        /// <summary>
        /// Per-path record that pairs the YYAL asset and its audio handle with the stream that
        /// decodes it, the unmanaged copy of the decoded bytes, and a count of callers sharing it.
        /// </summary>
        private class ManagedAsset
        {
            public YYAL.Asset yyalAsset;
            public int handle;

            public IAudioStream stream;
            public DateTime fileTimestamp;
            public bool shouldDestroyCache;
            public bool isRefreshing;

            public IntPtr audioData;
            public LoadState loadState;
            public int refs;

            /// <summary>
            /// The audio handle is created up front and the file's write time is recorded for
            /// RefreshAsset to compare against. refs starts at 1 for the creating caller.
            /// shouldDestroyCache starts true, so the first Load decodes from the stream rather
            /// than reading the cache file.
            /// </summary>
            public ManagedAsset(string filepath, IAudioStream audioStream)
            {
                this.yyalAsset = new YYAL.Asset(filepath);
                this.handle = YYAL.AudioCreate(this.yyalAsset);

                this.stream = audioStream;
                this.fileTimestamp = File.GetLastWriteTime(filepath);
                this.shouldDestroyCache = true;
                this.isRefreshing = false;

                this.audioData = IntPtr.Zero;
                this.loadState = LoadState.Unloaded;
                this.refs = 1;
            }

            /// <summary>
            /// Runs at garbage collection, not when refs reaches zero, and releases the group and
            /// audio handles.
            /// </summary>
            ~ManagedAsset()
            {
                YYAL.GroupFree(this.yyalAsset.groupHandle);
                YYAL.AudioFree(this.handle);

                Console.WriteLine($"Freeing YYAL Asset #{this.handle}");
            }

            internal async Task<bool> ReadStreamProperties()
            {
                return await this.stream.RetrieveAudioStreamProperties(this.yyalAsset.path);
            }

            /// <summary>
            /// Returns true once the asset is Loaded. If a load is in flight, it waits for that
            /// load. If an unload is in flight, it waits until Unloaded and then loads again. A
            /// fresh load copies the decoded bytes into an HGlobal block, passes the block to
            /// GroupLoad, enters Loading and waits for GroupDidLoad. Returns false if GroupLoad
            /// refuses.
            /// </summary>
            internal async Task<bool> Load()
            {
                if(this.loadState != LoadState.Unloaded)
                {
                    switch(this.loadState)
                    {
                        case LoadState.Loading:
                            await this.LoadComplete();
                            this.loadState = LoadState.Loaded;
                            return true;
                        case LoadState.Loaded:
                            return true;
                        // A pending unload is waited out first, then a fresh load is issued below.
                        case LoadState.Unloading:
                            await this.UnloadComplete();
                            break;
                        default:
                            return false;
                    }
                }

                // Decodes from the stream when the cache must be rebuilt or the cache file is
                // absent; otherwise it reads the cached bytes from disk.
                if (this.shouldDestroyCache || !File.Exists(this.stream.PathInCache))
                {
                    byte[] audioData = await this.stream.ReadEntireStream();
                    // The block belongs to this asset until GroupDidUnload frees it, and
                    // GetAssetWithPtr finds the asset by this pointer.
                    this.audioData = Marshal.AllocHGlobal(sizeof(byte) * audioData.Length);
                    Marshal.Copy(audioData, 0, this.audioData, audioData.Length);

                }
                else
                {
                    byte[] audioData = File.ReadAllBytes(this.stream.PathInCache);
                    this.audioData = Marshal.AllocHGlobal(sizeof(byte) * audioData.Length);
                    Marshal.Copy(audioData, 0, this.audioData, audioData.Length);
                }

                if (this.audioData != IntPtr.Zero)
                {
                    // The length passed is the stream's TotalBytes rather than the copied array's
                    // length.
                    if (YYAL.GroupLoad(this.yyalAsset.groupHandle, this.audioData, (ulong)this.stream.TotalBytes))
                    {
                        // The state becomes Loading before the wait, so a concurrent Load or
                        // Unload sees the load in flight and waits on it instead of issuing
                        // another.
                        this.loadState = LoadState.Loading;
                        return await this.LoadComplete();
                    }
                }

                return false;
            }

            /// <summary>
            /// Waits out any load in flight, marks the asset Unloading, asks YYAL to unload the
            /// group, and waits until GroupDidUnload sets Unloaded. A call made during an unload
            /// just waits for it, and an already unloaded asset returns true at once.
            /// </summary>
            internal async Task<bool> Unload()
            {
                switch(this.loadState)
                {
                    case LoadState.Unloaded:
                        return true;
                    case LoadState.Loading:
                        await this.LoadComplete();
                        this.loadState = LoadState.Unloading;
                        break;
                    case LoadState.Loaded:
                        this.loadState = LoadState.Unloading;
                        break;
                    case LoadState.Unloading:
                        return await this.UnloadComplete();
                    default:
                        return false;
                }

                YYAL.GroupUnload(this.yyalAsset.groupHandle);

                return await this.UnloadComplete();
            }

            /// <summary>
            /// Has no timeout, so completion depends entirely on GroupDidLoad setting Loaded.
            /// </summary>
            internal async Task<bool> LoadComplete()
            {
                while(this.loadState != LoadState.Loaded)
                {
                    await Task.Delay(10);
                }

                return true;
            }

            /// <summary>
            /// Has no timeout, so completion depends entirely on GroupDidUnload setting Unloaded.
            /// </summary>
            internal async Task<bool> UnloadComplete()
            {
                while(this.loadState != LoadState.Unloaded)
                {
                    await Task.Delay(10);
                }

                return true;
            }

            /// <summary>
            /// Lets a second RefreshAsset call wait until the first one clears isRefreshing.
            /// </summary>
            internal async Task<bool> RefreshComplete()
            {
                while (this.isRefreshing)
                {
                    await Task.Delay(10);
                }

                return true;
            }

            /// <summary>
            /// Lets callers that share an asset wait until the first caller's property read has
            /// finished.
            /// </summary>
            internal async Task<bool> ReadStreamPropsComplete()
            {
                while (!this.stream.HasRetrievedProperties)
                {
                    await Task.Delay(10);
                }

                return true;
            }
        }

        /// <summary>
        /// Keyed by file path, with one entry per path. Lookups by handle, group handle or pointer
        /// scan every entry.
        /// </summary>
        static Dictionary<string, ManagedAsset> assetDict = new Dictionary<string, ManagedAsset>();

        /// <summary>
        /// For a known path, increments refs and waits for the property read started by the first
        /// caller. The stream passed in is not stored then, so every caller shares the first
        /// caller's stream. For a new path, creates the asset with refs 1 and stores it before the
        /// await, so later callers find it while the properties are read.
        /// </summary>
        private static async Task<ManagedAsset> AddRef(string path, IAudioStream stream)
        {
            if (assetDict.ContainsKey(path))
            {
                ManagedAsset existingAsset = assetDict[path];
                existingAsset.refs++;

                await existingAsset.ReadStreamPropsComplete();
                
                return existingAsset;
            }
            else
            {
                ManagedAsset newAsset = new ManagedAsset(path, stream);
                assetDict[path] = newAsset;

                await newAsset.ReadStreamProperties();
                return newAsset;
            }
        }

        /// <summary>
        /// Drops one reference and removes the path at zero. For example, two CreateAsset calls
        /// followed by one FreeAsset leave refs at 1 and keep the entry. Returns false for an
        /// unknown path.
        /// </summary>
        private static bool RemoveRef(string path)
        {
            ManagedAsset retAsset;
            if (assetDict.TryGetValue(path, out retAsset))
            {
                retAsset.refs--;
                if (retAsset.refs <= 0)
                    assetDict.Remove(path);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the path and the shared native handle, which callers pass back to PrepareToPlay
        /// and FreeAsset.
        /// </summary>
        internal static async Task<YYAL.AssetProperties> CreateAsset(string path, IAudioStream stream)
        {
            ManagedAsset newOrModifiedAsset = await AssetManager.AddRef(path, stream);
            return new YYAL.AssetProperties()
            {
                path = path,
                handle = newOrModifiedAsset.handle,
            };
        }

        /// <summary>
        /// Rejects invalid properties and unknown paths before dropping a reference.
        /// </summary>
        internal static bool FreeAsset(YYAL.AssetProperties assetProps)
        {
            if (!assetProps.IsValid)
                return false;

            ManagedAsset retAsset;
            assetDict.TryGetValue(assetProps.path, out retAsset);

            if (retAsset == null)
                return false;

            return AssetManager.RemoveRef(assetProps.path);
        }

        static ManagedAsset GetAssetWithHandle(int handle)
        {
            ManagedAsset retAsset = null;
            foreach (KeyValuePair<string, ManagedAsset> kvp in assetDict)
            {
                if(kvp.Value.handle == handle)
                {
                    retAsset = kvp.Value;
                    break;
                }
            }

            return retAsset;
        }

        static ManagedAsset GetAssetWithGroupHandle(int groupHandle)
        {
            ManagedAsset retAsset = null;
            foreach (KeyValuePair<string, ManagedAsset> kvp in assetDict)
            {
                if (kvp.Value.yyalAsset.groupHandle == groupHandle )
                {
                    retAsset = kvp.Value;
                    break;
                }
            }

            return retAsset;
        }

        static ManagedAsset GetAssetWithPtr(IntPtr ptr)
        {
            ManagedAsset retAsset = null;
            foreach (KeyValuePair<string, ManagedAsset> kvp in assetDict)
            {
                if (kvp.Value.audioData == ptr)
                {
                    retAsset = kvp.Value;
                    break;
                }
            }

            return retAsset;
        }

        /// <summary>
        /// Returns 0 for a path that has no asset.
        /// </summary>
        internal static float GetDuration(string path)
        {
            ManagedAsset asset;
            if (AssetManager.assetDict.TryGetValue(path, out asset))
                return asset.stream.Duration;

            return 0;
        }

        /// <summary>
        /// Loads the shared asset for this path. Returns false for invalid properties or an unknown
        /// path.
        /// </summary>
        internal static async Task<bool> PrepareToPlay(YYAL.AssetProperties assetProps)
        {
            if (!assetProps.IsValid)
                return false;

            ManagedAsset asset;
            if (AssetManager.assetDict.TryGetValue(assetProps.path, out asset))
            {
                return await asset.Load();
            }

            return false;
        }

        /// <summary>
        /// Setting Loaded releases any LoadComplete waiters; an unknown group handle is ignored.
        /// </summary>
        internal static void GroupDidLoad(int groupHandle)
        {
            ManagedAsset maybeAsset = AssetManager.GetAssetWithGroupHandle(groupHandle);
            if (maybeAsset != null)
                maybeAsset.loadState = LoadState.Loaded;
        }

        /// <summary>
        /// Matches by the unmanaged buffer pointer, not the group handle. It marks the asset
        /// Unloaded, which releases UnloadComplete waiters, then frees the block Load allocated.
        /// </summary>
        internal static void GroupDidUnload(IntPtr freeMe)
        {
            ManagedAsset maybeAsset = AssetManager.GetAssetWithPtr(freeMe);
            if (maybeAsset != null)
            {
                maybeAsset.loadState = LoadState.Unloaded;
                Marshal.FreeHGlobal(maybeAsset.audioData);
                maybeAsset.audioData = IntPtr.Zero;
            }
        }

        /// <summary>
        /// When the path has no asset, it returns without invoking the callback.
        /// </summary>
        internal static void RequestAudioImage(string pathToSound, AudioImageCallback _result)
        {
            ManagedAsset asset;
            if (!AssetManager.assetDict.TryGetValue(pathToSound, out asset))
                return;

            asset.stream.RequestAudioImage(pathToSound, _result);
        }

        /// <summary>
        /// Ignores the call while the handle is still playing. Otherwise it starts an unload of the
        /// matching asset without waiting for it to finish.
        /// </summary>
        internal static void PlaybackEnded(int assetHandle)
        {
            if (YYAL.AudioIsPlaying(assetHandle))
                return;

            AssetManager.ManagedAsset maybeAsset = AssetManager.GetAssetWithHandle(assetHandle);
            if (maybeAsset != null)
            {
                maybeAsset.Unload();
            }
        }

        /// <summary>
        /// Returns true only when the file's write time is newer than the recorded one and the
        /// reload ran. A call made while a refresh is running waits for it and returns true.
        /// </summary>
        internal static async Task<bool> RefreshAsset(string path)
        {
            ManagedAsset asset;
            if (!AssetManager.assetDict.TryGetValue(path, out asset))
                return false;

            if (asset.isRefreshing)
                return await asset.RefreshComplete();

            DateTime fileDate = File.GetLastWriteTime(path);
            if (fileDate > asset.fileTimestamp)
            {
                asset.isRefreshing = true;
                // The new time is recorded before the awaits, so a later refresh compares against
                // it.
                asset.fileTimestamp = fileDate;

                await asset.Unload();
                // Makes the next Load decode afresh from the stream instead of reading the old
                // cache file.
                asset.shouldDestroyCache = true;
                await asset.stream.RetrieveAudioStreamProperties(path);

                asset.isRefreshing = false;

                return true;
            }

            return false;
        }
    }
}
