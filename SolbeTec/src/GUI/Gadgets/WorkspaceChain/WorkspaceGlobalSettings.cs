using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.GUI.Gadgets
{
	public partial class WorkspaceChain
	{
	/// <summary>
	/// Preferences every workspace area reads: the background image behind the workspaces and how
	/// it is fitted (WorkspaceArea draws it).
	/// </summary>
	public class WorkspaceGlobalSettings
	{
		public enum eImageFit
		{
			Stretch,
			Tile,
			BestFit,
			DesktopStretch,
			ScreenStretch,
		}

		const string Root = "machine.General Settings.Background.";

		[Prefs(Root + "ShowBackground", 10, "Show a background image in workspaces", "WorkspaceSettings_ShowBackground", ePrefType.boolean)]
		public bool ShowBackground { get; set; } = false;

		[Prefs(Root + "BackgroundImage", 20, "Background image", "WorkspaceSettings_BackgroundImage", ePrefType.image_path)]
		public string BackgroundImage { get; set; } = "";

		[Prefs(Root + "BackgroundImage_Fit", 30, "Background image fit", "WorkspaceSettings_BackgroundImageFit", ePrefType.Enum)]
		public eImageFit BackgroundImageFit { get; set; } = eImageFit.BestFit;
	}
	}
}
