using System.Collections.Generic;
using SolbeTec.Resources;

namespace SolbeTec.MVC
{
	public static partial class ResourceHelper
	{
		/// <summary>
		/// The language keys of the resource tree's folders by model name, as project conversion
		/// names them; other models have none.
		/// </summary>
		private static readonly Dictionary<string, string> ms_localisedFolderNames = new Dictionary<string, string>
		{
			{ "GMScript", "ResourceTree_Scripts" },
			{ "GMSound", "ResourceTree_Sounds" },
			{ "GMTileSet", "ResourceTree_Tilesets" },
			{ "GMSprite", "ResourceTree_Sprites" },
			{ "GMObject", "ResourceTree_Objects" },
			{ "GMRoom", "ResourceTree_Rooms" },
			{ "GMShader", "ResourceTree_Shaders" },
			{ "GMExtension", "ResourceTree_Extensions" },
			{ "GMPath", "ResourceTree_Paths" },
			{ "GMFont", "ResourceTree_Fonts" },
			{ "GMTimeline", "ResourceTree_Timelines" },
			{ "GMNotes", "ResourceTree_Notes" },
			{ "GMIncludedFile", "ResourceTree_IncludedFiles" },
			{ "GMConfig", "ResourceTree_Configs" },
			{ "GMOptions", "ResourceTree_Options" },
		};

		/// <summary>The language key of the folder holding the model's resources, empty when it has none.</summary>
		public static string GetLocalisedFolderNameFromModelName(string _modelName)
		{
			return _modelName != null && ms_localisedFolderNames.TryGetValue(_modelName, out string key) ? key : string.Empty;
		}
	}
}
