using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets.Resources;

namespace SolbeTec.GUI.Gadgets.Resources
{
	/// <summary>What a prefab package says about itself (its prefab.json): id, version, names and author.</summary>
	public class PrefabMetadata
	{
		public string PackageId { get; set; }
		public string Version { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public string Author { get; set; }

		/// <summary>The id and version as one key, e.g. "com.example.pack-1.0.0".</summary>
		public string PackageIdAndVersion => PackageId + "-" + Version;

		/// <summary>The assets the package exports, as its prefab.json lists them.</summary>
		public List<Export> Exports { get; set; } = new List<Export>();

		public class Export
		{
			public string AssetName { get; set; }
		}
	}
}

namespace SolbeTec.Resources
{
	/// <summary>Where the prefab packages installed for this environment are kept.</summary>
	public class PrefabCentralPaths
	{
		public string EnvironmentPackagesFolderPath { get; set; } = string.Empty;
	}

	/// <summary>The file a ghost resource was read from: the prefab package (id and version) it links back to.</summary>
	public class SerialiserFileId
	{
		public string PackageIdAndVersionLink { get; set; }
	}

	/// <summary>Where a ghost resource (one standing for a resource of a prefab package) comes from.</summary>
	public class ResourceGhostInfo
	{
		public SerialiserFileId BackLinkSerialiserFileId { get; set; }
		/// <summary>The resource's name in the package it comes from.</summary>
		public string OldResourceName { get; set; }
	}

	public partial class GMProject
	{
		/// <summary>The prefab metadata of a prefab package project; null for a user's project.</summary>
		public PrefabMetadata mPrefabMetadata { get; set; }

		/// <summary>The package id and version a prefab project is known by; null for a user's project.</summary>
		public string PackageIdAndVersionLink => mPrefabMetadata?.PackageIdAndVersion;

		public bool IsPrefabProject() => mPrefabMetadata != null;

		/// <summary>A resource that stands for one of a prefab package (a ghost) and is an asset of its own can be customised: copied into the project, linked back.</summary>
		public static bool ResourceIsSuitableForCustomisation(ResourceBase _res) => _res != null && _res.IsGhost() && _res.IsPrimary;

		/// <summary>An asset of its own (not a folder) can be duplicated into the project.</summary>
		public static bool ResourceIsSuitableForDuplication(ResourceBase _res) => _res != null && _res.IsPrimary && !(_res is GMFolder);

		/// <summary>The prefab package's id and version; both null for a user's project.</summary>
		public (string PackageID, string Version) PackageIdAndVersion => (mPrefabMetadata?.PackageId, mPrefabMetadata?.Version);

		/// <summary>The folder holding the project's file.</summary>
		public string pathToProjectFolder => FileIO.FolderName(ProjectInfo.GetProjectPath(this));

		/// <summary>The prefab package projects loaded alongside this one.</summary>
		public IEnumerable<GMProject> PrefabProjects() => m_prefabProjects;

		/// <summary>The prefab projects this project needs, directly or through other prefabs.</summary>
		public IEnumerable<GMProject> PrefabsTransitivelyNeeded()
		{
			var needed = new List<GMProject>();
			var pending = new Stack<GMProject>(m_prefabProjects);
			while (pending.Count > 0)
			{
				GMProject p = pending.Pop();
				if (p == this || needed.Contains(p)) continue;
				needed.Add(p);
				foreach (GMProject q in p.m_prefabProjects) pending.Push(q);
			}
			return needed;
		}

		private readonly List<GMProject> m_prefabProjects = new List<GMProject>();
	}
}
