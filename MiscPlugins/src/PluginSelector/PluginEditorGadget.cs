/*
 * Hosts the plugin selector as a scroll panel. Construction refreshes the available plugins, then
 * adds one BundleEntry row per known bundle to a single-column grid, alternating row colours. The
 * bundle entry list is static and shared, so the static DetermineCheckboxes can reach every row,
 * whether it is called from nested entries or from the bundle-loaded event. Tick, registered on
 * the window manager's process event, drives the load pipeline each cycle: it resolves pending
 * load requests, then loads queued bundles.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.MiscPlugins.PluginSelector
{
	public partial class PluginEditorGadget : ScrollPanel
	{
		#region Public
		#region Static
		public static void Tick(TimeSpan deltaTime)
		{
			// User has updated bundles
			if (global::CorePlugins.CorePlugins.HasLoadPluginsToResolve)
				_ = global::CorePlugins.CorePlugins.ResolvePluginBundlesToLoad();
			if (global::CorePlugins.CorePlugins.HasPluginsToLoad)
				global::CorePlugins.CorePlugins.LoadPluginBundles();
		}
		#endregion

		public PluginEditorGadget()
		{
			// BundleEntries is static, so rows left from an earlier panel are dropped before this
			// one fills the list.
			BundleEntries.Clear();
			global::CorePlugins.CorePlugins.RefreshAvailablePlugins();
			ScrollPanelFlags = eScrollPanelFlags.None;

			m_outerGrid.GridResizeMode = eGridResizeMode.ResizeGridHeight;
			m_outerGrid.RowSpacing = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel, true);

			foreach (global::CorePlugins.GMPluginBundle pluginBundle in PluginManager.Bundles)
			{
				m_outerGrid.InsertRow(m_outerGrid.NumRows, new GridLayout(1, eGridLayoutMode.Auto, false));
				BundleEntry bundleEntry = new BundleEntry(m_outerGrid[0, m_outerGrid.NumRows-1] as IGadget, pluginBundle);
				// Assigning Colour after construction cascades colours to every plugin and
				// assembly row of the bundle. The parity of the row index picks dark or light.
				bundleEntry.Colour = (m_outerGrid.NumRows - 1) % 2 == 0 ? BundleEntry.BundleGridDark : BundleEntry.BundleGridLight;
				m_outerGrid[0, m_outerGrid.NumRows - 1].ContentColour = bundleEntry.Colour;
				BundleEntries.Add(bundleEntry);
			}

			m_outerGrid.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);
			m_outerGrid.Right = new GUIAlignmentInput(24, eGUIAlignmentMode.Pixel, true);
			m_outerGrid.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);
			AddChildGadget(m_outerGrid);
			m_outerGrid.GUIFlags |= eGUIFlags.HandleMouseEvents;

			// This runs once per constructed panel, and each registration runs Tick every process
			// cycle.
			WindowManager.OnProcess.DoEveryTime(Tick);

			global::CorePlugins.CorePlugins.OnBundleLoaded += (global::CorePlugins.GMPluginBundle _) =>
			{
				DetermineCheckboxes();
			};
			// The rows go with the panel, so a bundle loaded after it has closed touches none of them.
			OnDestroyed.DoEveryTime(_ => BundleEntries.Clear());
		}
		#endregion

		#region Internal
		#region Static
		/// <summary>
		/// Re-evaluates every bundle's checkbox, since a change to one bundle can enable or block
		/// others with the same name.
		/// </summary>
		internal static void DetermineCheckboxes()
		{
			foreach (BundleEntry entry in BundleEntries)
				entry.DetermineCheckbox();
		}
		#endregion
		#endregion
		#region Private
		#region Static
		private static List<BundleEntry> BundleEntries { get; set; } = new List<BundleEntry>();
		private static string WarningIconPath = RalvoVel.Combine("${current_skin}", "Images/icon_syntax_warning.png");
		private static string ErrorIconPath = RalvoVel.Combine("${current_skin}", "Images/icon_syntax_error.png");
		#endregion

		private Grid m_outerGrid = new Grid(1, 0, "grid_container");
		private const int BUNDLE_HEIGHT = 28;
		private const int PLUGIN_HEIGHT = 28;
		private const int ASSEMBLY_HEIGHT = 28;
		#endregion
	}
}
