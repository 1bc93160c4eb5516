using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace SolbeTec.Resources
{
	public partial class GMProject
	{
		/// <summary>Told when assets the project takes from outside it (e.g. prefab packages) may have changed.</summary>
		public Action HintRemoteAssetsChanged { get; set; }

		/// <summary>
		/// Resources the project holds that its own resource list (the one written to the project
		/// file) does not name; options and the resources kept in their own lists are not in it.
		/// </summary>
		public ImmutableList<ResourceBase> GetResourcesMissingFromProjectOfficialList()
		{
			var listed = new HashSet<ResourceBase>(resources.Select(_w => _w.id));
			return storage.Where(_r => !(_r is GMOptionsBase) && !listed.Contains(_r)).ToImmutableList();
		}

		/// <summary>Adds every resource missing from the project's resource list to it.</summary>
		public void FixMissingResources()
		{
			var missing = GetResourcesMissingFromProjectOfficialList();
			foreach (ResourceBase res in missing)
				resources.Add(new ResourceWeight(res, NextOrderIndex(res)));
			if (missing.Count > 0)
				SetDirty();
		}

		/// <summary>
		/// The options files found under the project's "options" folder, each as a path relative to
		/// the project folder (e.g. "options/windows/options_windows.yy"); empty when there is none.
		/// </summary>
		public static List<string> GetVerifiedOptionsRelPaths(string _projectDir)
		{
			var paths = new List<string>();
			string optionsDir = System.IO.Path.Combine(_projectDir ?? string.Empty, "options");
			if (System.IO.Directory.Exists(optionsDir))
			{
				foreach (string file in System.IO.Directory.GetFiles(optionsDir, "options_*.yy", System.IO.SearchOption.AllDirectories))
					paths.Add(System.IO.Path.GetRelativePath(_projectDir, file).Replace('\\', '/'));
				paths.Sort(StringComparer.Ordinal);
			}
			return paths;
		}

		/// <summary>Drops the included files whose files are gone from disk from the project.</summary>
		public void UpdateIncludedFilesFromMissingIncludedFilesList(List<GMIncludedFile> _missing)
		{
			foreach (GMIncludedFile file in _missing)
				RemoveResourceFromStorage(file);
			if (_missing.Count > 0)
				SetDirty();
		}
	}
}
