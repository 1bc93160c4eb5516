using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets
{
	/// <summary>
	/// The projects the user opened last, newest first, kept one path a line in
	/// ${local_directory}/recentProjects.txt. Load reads the list (after sign-in) and from then on
	/// each project that loads moves to the top and the list is saved. Listeners get the paths
	/// whenever the list changes.
	/// </summary>
	public static class RecentProjects
	{
		private const string FileName = "recentProjects.txt";

		private static readonly List<ProjectFileInfo> ms_list = new List<ProjectFileInfo>();
		private static bool ms_listening;

		public static WeakEventStruct<Action<IList<string>>> OnLoadRecentProjects = new WeakEventStruct<Action<IList<string>>>();

		public static IList<ProjectFileInfo> List => ms_list.AsReadOnly();

		public static bool HasLoaded { get; private set; }

		private static string FilePath => RalvoVel.Combine(MacroExpansion.Expand("${local_directory}"), FileName);

		public static void Load()
		{
			ms_list.Clear();
			try
			{
				if (File.Exists(FilePath))
				{
					foreach (string path in File.ReadAllLines(FilePath).Select(_l => _l.Trim()).Where(_l => _l.Length > 0).Distinct())
						ms_list.Add(new ProjectFileInfo(path, File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue));
				}
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Default, e.Message);
			}
			HasLoaded = true;

			if (!ms_listening)
			{
				ms_listening = true;
				IDE.OnProjectLoaded.DoEveryTime((IDE.ProjectLoadedMessage _message) => Add(_message?.Project?.pathToYYP));
			}
			Changed();
		}

		/// <summary>Puts the project at the top of the list and saves it.</summary>
		private static void Add(string _path)
		{
			if (string.IsNullOrEmpty(_path))
				return;

			ms_list.RemoveAll(_p => string.Equals(_p.Path, _path, StringComparison.Ordinal));
			ms_list.Insert(0, new ProjectFileInfo(_path, DateTime.UtcNow));
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				File.WriteAllLines(FilePath, ms_list.Select(_p => _p.Path));
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Default, e.Message);
			}
			Changed();
		}

		private static void Changed()
		{
			if (OnLoadRecentProjects.HasListeners)
				OnLoadRecentProjects.Throw(ms_list.Select(_p => _p.Path).ToList());
		}
	}
}
