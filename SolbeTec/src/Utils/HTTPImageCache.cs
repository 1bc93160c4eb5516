using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.Utils;

public static class HTTPImageCacheManager
{
	private static HTTPImageCache m_cache;

	/// <summary>
	/// Must be called before any other member; until then m_cache is null.
	/// </summary>
	public static void Init(Func<string> getCacheFolderPath)
	{
		m_cache = new HTTPImageCache(getCacheFolderPath);
	}

	public static void AssociatePrompt(string url, string prompt)
	{
		m_cache.AssociatePrompt(url, prompt);
	}

	public static string MapUrlToLocalFile(string url)
	{
		return m_cache.MapUrlToLocalFile(url);
	}
		
	public static bool AcquireDownloadRightsFor(string url)
	{
		return m_cache.AcquireDownloadRightsFor(url);
	}
	
	public static void NotifyDownloadComplete(string url)
	{
		m_cache.NotifyDownloadComplete(url);
	}
}

public class HTTPImageCache
{
	private readonly Func<string> m_getLocalCacheFolderPath;
	
	//Maps from the URL to the local cache line containing the image data for that URL.
	private readonly ConcurrentDictionary<string, ImageCacheLine> m_cacheIndex;
	
	//Tracks which URLs are currently being downloaded to avoid duplicate downloads
	private readonly HashSet<string> m_inFlightDownloads;
	/// <summary>
	/// Guards m_inFlightDownloads, the one-time index load, and the check-then-add when creating
	/// entries.
	/// </summary>
	private readonly object m_lock = new();
	
	private bool m_loadedIndexYet;

	public HTTPImageCache(Func<string> getCacheFolderPath)
	{
		m_getLocalCacheFolderPath = getCacheFolderPath;
		m_cacheIndex = new ConcurrentDictionary<string, ImageCacheLine>();
		m_inFlightDownloads = new HashSet<string>();
	}

	/// <summary>
	/// The index is read from disk on first use only. A URL already in it returns its existing
	/// file; otherwise a new random name is recorded and saved right away, even though the file
	/// itself is not downloaded yet.
	/// </summary>
	public string MapUrlToLocalFile(string url)
	{
		lock (m_lock)
		{
			if (!m_loadedIndexYet) 
			{
				LoadCacheIndex(); // Load on first use.
				m_loadedIndexYet = true;
			}
		}
			
		// Check if we have a cached cache line for the URL which already points to some local file.
		if (m_cacheIndex.TryGetValue(url, out var cacheLine))
			return Path.Combine(m_getLocalCacheFolderPath(), cacheLine.FileName);

        // Figure out which file type we need for the new cache line. This is effectively
        // stored in the URL extension, so we just need to do a tiny amount of sanity checking.
        string extension = Path.GetExtension(url);
		// Only .jpg and .png are kept; anything else, including a query string after the
		// extension, becomes ".jpg".
		if (string.IsNullOrEmpty(extension) || extension != ".jpg" && extension != ".png")
		{
			extension = ".jpg";
        }

        // Build a new local filename.
        string localFileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + extension;

        string localFilePath = Path.Combine(m_getLocalCacheFolderPath(), localFileName);
		// Rechecked under the lock: if another thread added the URL first, its entry wins, yet
		// this call still returns its own unrecorded path.
		lock (m_lock)
		{
			// If there's not already a cache entry there, create one...
			if (!m_cacheIndex.ContainsKey(url)) 
			{
				m_cacheIndex[url] = new ImageCacheLine(localFileName, ""); // We'll have to associate a prompt later
				SaveCacheIndex();
			}
		}
		return localFilePath;
    }

    public void AssociatePrompt(string url, string prompt)
    {
        lock (m_lock)
		{
			if (m_cacheIndex.ContainsKey(url))
			{
				ImageCacheLine cacheLine = m_cacheIndex[url];
                // The prompt is set only once; later calls leave the first prompt as it is.
                if (cacheLine.SanitisedPrompt == "")
				{
					string sanitisedPrompt = SanitisePromptForCacheIndex(prompt);
					m_cacheIndex[url] = new ImageCacheLine($"{cacheLine.FileName}", $"{sanitisedPrompt}");
					SaveCacheIndex();
				}
			}
		}
    }

	/// <summary>
	/// Escapes '%' first so the escapes added after it aren't escaped again. Each record then stays
	/// on one line with exactly four '|' fields, e.g. "a|b" becomes "a%7Cb".
	/// </summary>
	private string SanitisePromptForCacheIndex(string prompt)
	{
		return prompt
			.Replace("%", "%25")
			.Replace("|", "%7C")
			.Replace("\n", "%0A")
			.Replace("\r", "%0D")
			.Replace("\t", "%09");
	}
	
    /// <summary>
    /// Returns true only to the first caller for a URL until NotifyDownloadComplete releases it.
    /// </summary>
    public bool AcquireDownloadRightsFor(string url)
	{
		lock (m_lock)
		{
			if (m_inFlightDownloads.Contains(url))
				return false; // Someone else is already downloading this URL
				
			m_inFlightDownloads.Add(url);
			return true; // We've got the download rights
		}
	}
	
	public void NotifyDownloadComplete(string url)
	{
		lock (m_lock)
		{
			m_inFlightDownloads.Remove(url);
		}
	}
	
	private string IndexFilePath => Path.Combine(m_getLocalCacheFolderPath(), "cache_index.txt");

	private void LoadCacheIndex()
	{
		string localFolder = m_getLocalCacheFolderPath();
		string filePath = IndexFilePath;

		if (!File.Exists(filePath))
			return;

		string[] lines = File.ReadAllLines(filePath);
		foreach (string line in lines)
		{
			// Record: url|file|time|prompt. Malformed lines, or entries whose file no longer
			// exists, are dropped. A URL containing '|' yields more than four parts, so it is
			// never reloaded.
			string[] parts = line.Split('|');
			if (parts.Length != 4)
				continue;

			string fullFilePath = Path.Combine(localFolder, parts[1]);
			
			if (File.Exists(fullFilePath))
				m_cacheIndex[parts[0]] = new ImageCacheLine(parts[1], parts[3]);
		}
	}
		
	private void SaveCacheIndex()
	{
		// The whole index is rewritten on each change, and every line gets the current time.
		IEnumerable<string> lines = m_cacheIndex.Select(kvp => $"{kvp.Key}|{kvp.Value.FileName}|{DateTime.UtcNow}|{kvp.Value.SanitisedPrompt}");
		FileIO.CreateFolder(m_getLocalCacheFolderPath());
		File.WriteAllLines(IndexFilePath, lines);
	}

	private class ImageCacheLine
	{
		public readonly string FileName;
		public readonly string SanitisedPrompt;
		
		public ImageCacheLine(string fileName, string sanitisedPrompt)
		{
			FileName = fileName;
			SanitisedPrompt = sanitisedPrompt;
		}
	}
}
