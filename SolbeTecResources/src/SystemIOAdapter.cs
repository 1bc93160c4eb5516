/*
 * Implements ISystemIO over System.IO: an entry exists when it is a file or a folder, and listings
 * return bare names, folders before files.
 */
using System.Linq;
using System.IO;

namespace SolbeTec.Resources;

public sealed class SystemIOAdapter : ISystemIO
{
	public bool EntryExists(string path) => File.Exists(path) || Directory.Exists(path);
	public string[] GetEntriesNames(string path)
	{
		string[] dirPaths = Directory.GetDirectories(path);
		string[] filePaths = Directory.GetFiles(path);
		return dirPaths.Concat(filePaths).Select(entryName => Path.GetFileName(entryName)).ToArray();
	}
}
