using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec
{
    /// <summary>
    /// Checks on where a project lives: folders kept in sync by cloud storage clients (which
    /// fight with the IDE's own file writes), characters a project name may not hold, and
    /// whether a new project's file is free.
    /// </summary>
    public static class ProjectPathHelper
    {
        private static readonly string[] ms_syncFolderEnvironment = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
        private static readonly string[] ms_syncFolderNames = { "OneDrive", "Dropbox", "Google Drive", "iCloud Drive" };

        /// <summary>
        /// The cloud-synchronised folders found on this machine.
        /// </summary>
        public static List<string> GetSyncFolders()
        {
            var folders = new List<string>();
            foreach (string name in ms_syncFolderEnvironment)
            {
                string path = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    folders.Add(path);
            }
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                foreach (string name in ms_syncFolderNames)
                {
                    string path = Path.Combine(home, name);
                    if (Directory.Exists(path))
                        folders.Add(path);
                }
            }
            return folders.Distinct().ToList();
        }

        /// <summary>
        /// The characters of the project file name in _path that a file name may not hold;
        /// empty when the name is valid.
        /// </summary>
        public static string ValidateProjectName(string _path)
        {
            string name = RalvoVel.GetFileNameWithoutExtension(_path ?? "");
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(name.Where(c => invalid.Contains(c)).Distinct().ToArray());
        }

        /// <summary>
        /// Runs _onSuccess when no project file exists at _projectPath yet, else _onFail.
        /// </summary>
        public static void CheckProjectSaveLocation(string _projectPath, Action _onSuccess, Action _onFail)
        {
            if (File.Exists(MacroExpansion.Expand(_projectPath)))
            {
                Log.WriteLine(eLog.Default, "A project already exists at {0}", _projectPath);
                _onFail?.Invoke();
                return;
            }
            _onSuccess?.Invoke();
        }
    }
}
