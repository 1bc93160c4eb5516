using System;
using System.Linq;

namespace SolbeTec.Resources
{
    public enum LastExists
    {
        No, Yes, Probably,
    }

    /// <summary>
    /// Resolves a path whose letter case may differ from the entries on disk, one component at a
    /// time, through ISystemIO.
    /// </summary>
    public sealed class CaseInsensitiveIO
    {
        private readonly ISystemIO systemIOAdapter;

        public CaseInsensitiveIO(ISystemIO systemIOAdapter)
        {
            this.systemIOAdapter = systemIOAdapter;
        }

        /// <summary>
        /// Returns the resolved path without the match flag; null for empty input or a missing
        /// starting directory.
        /// </summary>
        public string FindEntryPlatformSafe(string pathName)
        {
            // Backslashes become '/' so Windows-style input splits on the only separator FindEntry
            // knows.
            pathName = pathName.Replace('\\', '/');
            // remove trailing slash if present
            pathName = pathName.TrimEnd('/');
            // A path made only of slashes trims to an empty string and resolves to null.
            var (path, _) = FindEntry(pathName);
            return path;
        }

        /**
         * pathName - the path to be searched for, with '/' as separator.
         *
         * Returns: a (path, whether all components matched) tuple, where path is the resolved
         * path, or null if the path is empty or its starting directory does not exist.
         *
         * If the path exists as given, it is returned intact.
         *
         * Otherwise each component is searched case-insensitively in the directory found so far,
         * starting at "/" for absolute paths and at "." for relative ones. Once a component is
         * not found, it and all following components are appended literally.
         */
        public (string, bool) FindEntry(string pathName)
        {
            var lastExists = true;
            if (string.IsNullOrEmpty(pathName))
            {
                return (null, false);
            }

            // exact match?
            if (lastExists && systemIOAdapter.EntryExists(pathName))
            {
                return (pathName, true);
            }

            var cs = pathName.Split('/'); // empty entries are kept, so a leading empty component marks an absolute path
            var size = cs.Length;
            if (size == 0)
            {
                return (null, false);
            }

            var acc = 0;
            var found = "";
            // One slot per component plus one spare; unused slots stay null and are skipped when
            // joining.
            var arr = new string[size + 1];
            if (size > 1)
            {
                if (cs[0] == "")
                {
                    // root
                    found = "/";
                    if (!systemIOAdapter.EntryExists(found))
                    {
                        return (null, false);
                    }
                    // The empty first slot makes the final join start with '/': "/Home/x" splits
                    // into "", "Home", "x".
                    arr[acc++] = "";
                }
                else
                {
                    // Relative paths are searched from the process's current directory.
                    var curDir = ".";
                    if (!systemIOAdapter.EntryExists(curDir))
                    {
                        return (null, false);
                    }
                    var res = FindInDir(curDir, cs[0]);
                    if (res == null)
                    {
                        res = cs[0];
                        // Once a component is missing nothing below it can exist, so later
                        // components are copied literally without listing.
                        lastExists = false;
                    }
                    found = res;
                    arr[acc++] = res;
                }
            }
            else
            {
                if (lastExists)
                {
                    if (cs[0] == "")
                    {
                        throw new Exception("Invalid component");
                    }
                    else
                    {
                        if (!systemIOAdapter.EntryExists("."))
                        {
                            return (null, false);
                        }
                        var res = FindInDir(".", cs[0]);
                        if (res == null)
                        {
                            lastExists = false;
                            arr[acc++] = cs[0];
                        }
                        else
                        {
                            arr[acc++] = res;
                        }
                    }
                }
                else
                {
                    arr[acc++] = cs[0];
                }
            }

            // Each further component is looked up inside the directory resolved so far.
            while (acc < size)
            {
                string res;
                if (!lastExists)
                {
                    res = cs[acc];
                    arr[acc] = res;
                }
                else
                {
                    res = FindInDir(found, cs[acc]);
                    if (res == null)
                    {
                        res = cs[acc];
                        lastExists = false;
                    }
                }

                arr[acc] = res;
                // The search directory is rebuilt only while another component follows; the last
                // one is never searched into.
                if (acc < size - 1)
                {
                    // With arr holding "" and "home", the join gives "/home", the folder searched
                    // for the next component.
                    found = string.Join("/", arr.Where(x => x != null));
                }

                acc++;
            }

            // The flag is true only when every component matched an existing entry.
            return (string.Join('/', arr.Where(x => x != null)), lastExists);
        }

        public string FindInDir(string currentDirectory, string fileName)
        {
            var entriesNames = systemIOAdapter.GetEntriesNames(currentDirectory);
            foreach (var entryName in entriesNames)
            {
                // The first entry that matches ignoring case wins; when names differ only by case,
                // listing order decides.
                if (string.Compare(entryName, fileName, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return entryName;
                }
            }

            return null;
        }
    }
}
