using CorePlugins.LoadingErrors.PluginDependencyWarnings;
using CorePlugins.LoadingErrors.PluginUpgradeErrors;
using System;
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
	// All the error codes for warnings will be hardcoded here in order to not risk any loc strins being accidentally changed
	// If a new warning is added, it must be added to the list below
	// If a warning is defaulted from another class (e.g. a derived class), don't add it to the list below

	static internal class PluginWarningErrorCodeLookup
    {
		/// <summary>
		/// Codes are grouped by thousands per area, for example 1xxx assembly, 2xxx plugin, 3xxx
		/// bundle, 8xxx metadata. A type missing here gets 0 from GetValueOrDefault rather than an
		/// exception, and each type must appear once or the initializer throws at first use.
		/// </summary>
		internal static Dictionary<Type, uint> ErrorCodeLookup = new Dictionary<Type, uint>
		 {
			// Assembly Warnings
			{typeof(AssemblyNotFoundError), 1000},
			{typeof(ReferencedAssemblyNotFoundError), 1010},

			{typeof(BadAssemblyError), 1100},
			{typeof(BadPortableExecutableFormatError), 1110},
			{typeof(BadCLRHeaderFormatError), 1120},

			{typeof(NoIPluginFoundError), 1200},

			{typeof(AssemblyNotSignedError), 1400},

			{typeof(NullAssemblyLoadContextError), 1500},

			// Plugin Warnings
			{typeof(FoundPluginError), 2000},
			{typeof(UnknownPluginTypeError), 2100},
			{typeof(InvalidPluginDataError), 2200},

			{typeof(PluginDependencyDoesntMeetMinVersion), 2300},
			{typeof(PluginDependencyDoesntMeetMaxVersion), 2305},
			{typeof(PluginDependencyNotFoundError), 2310},

			{typeof(NoValidPluginLoaderError), 2400},

			// Bundle Warnings
			{typeof(NoMatchingBundleForUpdateError), 3000},

			{typeof(ForbiddenResponseError), 3100},
			{typeof(NotFoundResponseError), 3110},
			{typeof(UnexpectedResponseError), 3120},

			// Dependency Warnings
			{typeof(SymbolsFailedToLoadWarning), 4000},

			// Language Warnings
			{typeof(LanguageFileNotFoundWarning), 5000},
			{typeof(InvalidLanguageFileWarning), 5010},

			//Dependency Info Messages
			{typeof(PluginDependencyNewVersionWarning), 5100},

			//API release Endpoint Metadata warnings
			{typeof(PluginReleaseEndpointMetadataWarning), 6000},

			// Plugin Metadata Load Errors
			{typeof(PluginMetadataLoadError), 8000},
			{typeof(PluginMissingMetadataLoadError), 8001},
			{typeof(PluginInvalidMetadataLoadError), 8002}
		};
	}
}
