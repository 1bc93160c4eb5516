/*
 * Implements ISystemIO on the real file system and treats files and directories alike as entries.
 */
using System.IO;
using System.Linq;

namespace SolbeTec.Resources
{
    public sealed class SystemIOAdapter : ISystemIO
    {
        public bool EntryExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        public string[] GetEntriesNames(string path)
        {
            var folders = Directory.GetDirectories(path);
            var files = Directory.GetFiles(path);
            // Returns bare names, directories first, for FindInDir to compare against one path
            // component.
            return folders.Concat(files).Select(entryName => Path.GetFileName(entryName)).ToArray();
        }
    }
}
