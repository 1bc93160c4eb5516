/*
 * Caches script text read from disk for each resource, with a reverse map from path to resource,
 * so that file-change and delete notifications evict the right entry. All entries are dropped when
 * the IDE closes a project. It also holds a queue of path-to-text writes, which
 * ProcessContentToSave saves in one source-control action.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace DalroMex.Feather
{
	/// <summary>
	/// Utility class for caching file reads.
	///
	/// To be used when reading files wihch are currently not open in the editor.
	/// </summary>
	public static class FileCache
	{
		static FileCache()
		{
			SolbeTec.FileAPI.FileSystem.OnFilesChanged.DoEveryTime(HandleOnFilesChanged);
			SolbeTec.IDE.OnProjectClosed += Clear;
		}
		
		private static readonly Dictionary<ResourceBase, string> Cache = new Dictionary<ResourceBase, string>();
		private static readonly Dictionary<string, ResourceBase> PathCache = new Dictionary<string, ResourceBase>();

		/// <summary>
		/// Shared by all reads. It grows to the largest file read and never shrinks; reading a
		/// 10000-byte file replaces the initial 4096-byte array with a 10000-byte one.
		/// </summary>
		private static byte[] buffer = new byte[4096];

		public static string GetContent(ResourceBase resource, string path)
		{
			// A cached entry is returned whatever path is passed.
			if (Cache.TryGetValue(resource, out string cachedText)) {
				return cachedText;
			}

			// An empty path returns an empty string without adding a cache entry.
			if (String.IsNullOrEmpty(path)) {
				return "";
			}

			try {
				using (var fs = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None, 0)) {
					long len = RandomAccess.GetLength(fs);

					if (len > buffer.Length) {
						buffer = new byte[len];
					}
					
					Span<byte> bufferSpan = new Span<byte>(buffer, 0, (int)len);
					RandomAccess.Read(fs, bufferSpan, fileOffset: 0);

					cachedText = Encoding.UTF8.GetString(bufferSpan);
				}
			} catch {
				// A failed read caches an empty string until a file notification or Remove evicts
				// it.
				cachedText = "";
			}
			
			Cache[resource] = cachedText;
			
			PathCache[path] = resource;
			return cachedText;
		}

		private	static ConcurrentDictionary<string, string> CurrentSourceControlActionFiles = new ConcurrentDictionary<string, string>();
		
		public static void AddContentToSave(string _path, string _contents) {
			// Queuing text for a path that is already queued replaces the earlier text.
			CurrentSourceControlActionFiles[_path] = _contents;
		}
		public static void ProcessContentToSave() {
			var action = new SourceControlAction("Feather DocumentHandler");
			KeyValuePair<string, string>[] files = CurrentSourceControlActionFiles.ToArray();
			foreach (KeyValuePair<string, string> path in files) {
				action.SaveTextFile(path.Key, path.Value);
			}

			// The project file watcher, if enabled, is paused while the action ends and then
			// resumed.
			bool watcherEnabled = ProjectInfo.Current.Watcher.Enabled;
			if (watcherEnabled) {
				ProjectInfo.PauseFileWatcher(true);
			}
			action.End(_ignorePauseWatcher: true);
			if (watcherEnabled) {
				ProjectInfo.PauseFileWatcher(false);
			}

			// Only the saved entries leave the queue once the save action has ended.
			foreach (KeyValuePair<string, string> path in files) {
				// Removing by key and value leaves an entry whose text was queued again during the
				// save, so that newer text is kept for the next call.
				CurrentSourceControlActionFiles.TryRemove(path);
			}
		}

		public static void Remove(ResourceBase resource) {
			if (resource == null) {
				return;
			}
			Cache.Remove(resource);
			var path = PathCache.Where(x => x.Value == resource).Select(x => x.Key).FirstOrDefault();
			if (path != null) {
				PathCache.Remove(path);
			}
		}
		
		private static void Clear()
		{
			Cache.Clear();
			PathCache.Clear();
		}

		/// <summary>
		/// Cache entries are evicted before the path entries are removed, because the eviction
		/// looks up resources through PathCache.
		/// </summary>
		private static void HandleOnFilesChanged(IReadOnlyList<string> changed, IReadOnlyList<string> deleted)
		{
			foreach (var file in changed) {
				if (PathCache.TryGetValue(file, out var resource)) {
					Cache.Remove(resource);
				}
			}

			foreach (var file in deleted) {
				if (PathCache.TryGetValue(file, out var resource)) {
					Cache.Remove(resource);
				}
			}
		
			foreach (var file in changed) {
				PathCache.Remove(file);
			}

			foreach (var file in deleted) {
				PathCache.Remove(file);
			}
		}
	}
}
