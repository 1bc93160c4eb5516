using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Zip archives: packing a folder, unpacking (in the background or not) with progress in
	/// percent, and reading single entries. A GMAssetB64File is a zip archive stored as Base64 text.
	/// </summary>
	public static class ZipUtil
	{
		public enum ArchiveType
		{
			DETECT,
			Zip,
			GMAssetB64File,
		}

		public static bool IsZipFile(string _path)
		{
			try
			{
				using (FileStream fs = File.OpenRead(_path))
				{
					byte[] sig = new byte[4];
					return fs.Read(sig, 0, 4) == 4 && sig[0] == 'P' && sig[1] == 'K' && sig[2] == 3 && sig[3] == 4;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static Stream OpenArchiveStream(string _path, ArchiveType _type)
		{
			if (_type == ArchiveType.DETECT)
				_type = IsZipFile(_path) ? ArchiveType.Zip : ArchiveType.GMAssetB64File;
			if (_type == ArchiveType.GMAssetB64File)
				return new MemoryStream(Convert.FromBase64String(File.ReadAllText(_path).Trim()));
			return File.OpenRead(_path);
		}

		/// <summary>
		/// Packs every file under _sourceDir into _zipPath (replacing it); progress goes 0 to 1.
		/// On failure returns false with the reason in _error.
		/// </summary>
		public static bool CompressDirectoryToZip(string _zipPath, string _sourceDir, Action<float> _progress, ref string _error)
		{
			try
			{
				string[] files = Directory.GetFiles(_sourceDir, "*", SearchOption.AllDirectories);
				if (File.Exists(_zipPath))
					File.Delete(_zipPath);
				using (ZipArchive zip = ZipFile.Open(_zipPath, ZipArchiveMode.Create))
				{
					for (int i = 0; i < files.Length; i++)
					{
						string entry = Path.GetRelativePath(_sourceDir, files[i]).Replace('\\', '/');
						zip.CreateEntryFromFile(files[i], entry, CompressionLevel.Optimal);
						_progress?.Invoke((i + 1) / (float)files.Length);
					}
				}
				return true;
			}
			catch (Exception e)
			{
				_error = e.Message;
				return false;
			}
		}

		/// <summary>
		/// Unpacks the archive into _destDir; progress in percent. On failure returns false with
		/// the reason in _error.
		/// </summary>
		public static bool ExtractArchive(string _archivePath, string _destDir, ref string _error, Action<int> _progress, ArchiveType _type = ArchiveType.DETECT)
		{
			try
			{
				using (Stream stream = OpenArchiveStream(_archivePath, _type))
				using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
				{
					string root = Path.GetFullPath(_destDir);
					int count = zip.Entries.Count, done = 0;
					foreach (ZipArchiveEntry entry in zip.Entries)
					{
						string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
						if (!target.StartsWith(root, StringComparison.Ordinal))
							throw new IOException("Archive entry outside the destination: " + entry.FullName);
						if (entry.FullName.EndsWith("/"))
							Directory.CreateDirectory(target);
						else
						{
							Directory.CreateDirectory(Path.GetDirectoryName(target));
							entry.ExtractToFile(target, true);
						}
						_progress?.Invoke(++done * 100 / Math.Max(1, count));
					}
				}
				return true;
			}
			catch (Exception e)
			{
				_error = e.Message;
				return false;
			}
		}

		/// <summary>
		/// ExtractArchive on a worker thread; _onComplete gets success and the error text.
		/// </summary>
		public static void ExtractAsync(string _archivePath, string _destDir, Action<bool, string> _onComplete, Action<int> _progress, ArchiveType _type)
		{
			Task.Run(() =>
			{
				string error = string.Empty;
				bool ok = ExtractArchive(_archivePath, _destDir, ref error, _progress, _type);
				_onComplete?.Invoke(ok, error);
			});
		}

		public static string[] GetZipArchiveFilelist(string _zipPath)
		{
			using (ZipArchive zip = ZipFile.OpenRead(_zipPath))
				return zip.Entries.Select(e => e.FullName).ToArray();
		}

		public static bool ZipFileExists(string _zipPath, string _entryName)
		{
			try
			{
				using (ZipArchive zip = ZipFile.OpenRead(_zipPath))
					return zip.GetEntry(_entryName.Replace('\\', '/')) != null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The bytes of one entry, or null when missing.
		/// </summary>
		public static byte[] ReadZipFileBytes(string _zipPath, string _entryName)
		{
			using (ZipArchive zip = ZipFile.OpenRead(_zipPath))
			{
				ZipArchiveEntry entry = zip.GetEntry(_entryName.Replace('\\', '/'));
				if (entry == null)
					return null;
				using (Stream s = entry.Open())
				using (var ms = new MemoryStream())
				{
					s.CopyTo(ms);
					return ms.ToArray();
				}
			}
		}
	}
}
