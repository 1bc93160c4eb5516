using DalroMex.Feather.Config;
using DalroMex.Feather.GML.Rewriting;
using SolbeTec.Resources;

namespace DalroMex.Feather
{
	/// <summary>
	/// The host Feather's core runs in: the IDE's <see cref="FeatherModule"/> or the language server's
	/// own service. The HACK_ members are the host calls Feather's core would otherwise make on the
	/// IDE's windows, editors and lint panel.
	/// </summary>
	public interface IFeatherRuntime
	{
		FeatherProject Project { get; }
		IFeatherSettings Settings { get; }
		IFeatherRewriteEngine Rewriter { get; }
		bool IsEnabled { get; }

		void ParseProject(bool mandatory);
		void ParseContext(ResourceContext context);
		void SetAnalysisProgress(float progress, string title);

		void HACK_FileCache_Remove(ResourceBase resource);
		void HACK_CreateAsset(string assetType, string name);
		void HACK_OpenSearchResult(ResourceBase resource, ResourceBase subresource);
		void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext resourceContext);
		void HACK_LintMessageModule_Refresh(bool uiOnly);
		string HACK_Language_GetString(string key);
	}

	/// <summary>
	/// The registered <see cref="IFeatherRuntime"/>, for Feather's core to reach its host.
	/// </summary>
	public static class FeatherRuntime
	{
		private static IFeatherRuntime runtime;

		public static void Initialize(IFeatherRuntime featherRuntime)
		{
			runtime = featherRuntime;
		}

		public static FeatherProject Project => runtime?.Project;
		public static IFeatherSettings Settings => runtime.Settings;
		public static IFeatherRewriteEngine Rewriter => runtime.Rewriter;
		public static bool IsEnabled => runtime.IsEnabled;

		public static void ParseProject(bool mandatory) => runtime.ParseProject(mandatory);
		public static void ParseContext(ResourceContext context) => runtime.ParseContext(context);
		public static void SetAnalysisProgress(float progress, string title) => runtime.SetAnalysisProgress(progress, title);

		public static void HACK_FileCache_Remove(ResourceBase resource) => runtime.HACK_FileCache_Remove(resource);
		public static void HACK_CreateAsset(string assetType, string name) => runtime.HACK_CreateAsset(assetType, name);
		public static void HACK_OpenSearchResult(ResourceBase resource, ResourceBase subresource) => runtime.HACK_OpenSearchResult(resource, subresource);
		public static void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext resourceContext) => runtime.HACK_MessageHighlighter_ResetCursorTracking(resourceContext);
		public static void HACK_LintMessageModule_Refresh(bool uiOnly) => runtime.HACK_LintMessageModule_Refresh(uiOnly);
		public static string HACK_Language_GetString(string key) => runtime.HACK_Language_GetString(key);
	}
}
