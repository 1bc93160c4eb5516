using System;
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

	public static class ExtensionsForResourceBase
	{
		public static bool IsGhost(ResourceBase _res) => _res?.IsGhost() ?? false;
	}
}
