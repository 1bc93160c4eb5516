using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace SolbeTec.Resources
{
	/// <summary>Project helpers callers reach through the class name as well as on the project.</summary>
	public static class ExtensionsForGMProject
	{
		public static string MakeUniqueResourceName(this GMProject _project, string _name, Type _type = null)
			=> _project.MakeUniqueResourceName(_name, _type);

		/// <summary>
		/// The resources the project shows that stand for resources of other projects (ghosts of
		/// prefab packages), searched through the whole resource tree.
		/// </summary>
		public static ImmutableArray<ResourceBase> FindRemoteResources(this GMProject _project)
			=> _project.GetResources(ContainerSorting.None, true).Where(_r => _r.IsGhost()).ToImmutableArray();
	}

	public static class ExtensionsForResourceContainer
	{
		/// <summary>
		/// _name, or the first of _name_1, _name_2... that no folder directly in the container is
		/// called (case ignored). _defaultName says the name is the default group name rather than
		/// one the user typed; both are made unique the same way.
		/// </summary>
		public static string MakeUniqueFolderName(this IResourceContainer _container, string _name, bool _defaultName)
		{
			var taken = new HashSet<string>(_container.GetResources(ContainerSorting.None, false).OfType<GMFolder>().Select(_f => _f.name), StringComparer.OrdinalIgnoreCase);
			string candidate = _name;
			for (int i = 1; taken.Contains(candidate); ++i)
				candidate = ResourceBase.GetCandidateRenamedName(_name, i);
			return candidate;
		}
	}

	public static class ExtensionsForResourceBase
	{
		public static bool IsGhost(ResourceBase _res) => _res?.IsGhost() ?? false;
	}
}
