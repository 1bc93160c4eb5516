/*
 * Builds one assembly row inside a plugin's body. The constructor places the plugin_assembly_entry
 * layout into the given cell, takes the grid that layout appended, and fills it from the assembly
 * metadata. Load errors and warnings are not stored: each read filters the global warning
 * handler's lists down to entries of the assembly type whose Metadata matches this one. The two
 * colour columns are set only when the owning plugin entry calls ColourUpdated, which happens once
 * the bundle's Colour is assigned.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.MiscPlugins.PluginSelector
{
	public partial class PluginEditorGadget
	{
		private class AssemblyEntry
		{
			#region Public
			#region CSS
			[CSS("assembly_grid_dark")] public static Colour AssemblyGridDark { get; set; } = new Colour(0xFF5C5A5A);
			[CSS("assembly_grid_light")] public static Colour AssemblyGridLight { get; set; } = new Colour(0xFF848484);
			#endregion

			internal Colour Colour { get; set; }
			private PluginEntry ParentEntry { get; set; }
			internal global::CorePlugins.GMPluginAssembly Metadata { get; private set; }
			/// <summary>
			/// Recomputed on every access, so the result follows the handler's current lists. The
			/// as-cast and the null filter drop entries of other error types.
			/// </summary>
			internal List<global::CorePlugins.LoadingErrors.AssemblyLoadError> Errors => global::CorePlugins.PluginWarningHandler.Errors.Select(e => e as global::CorePlugins.LoadingErrors.AssemblyLoadError).Where(e => e != null).Where(w => w.Metadata == Metadata).ToList();
			internal List<global::CorePlugins.LoadingErrors.AssemblyLoadWarning> Warnings => global::CorePlugins.PluginWarningHandler.Warnings.Select(e => e as global::CorePlugins.LoadingErrors.AssemblyLoadWarning).Where(e => e != null).Where(w => w.Metadata == Metadata).ToList();
			#endregion

			#region Internal
			public AssemblyEntry(PluginEntry parentEntry, IGadget g, global::CorePlugins.GMPluginAssembly assemblyMetadata)
			{
				ParentEntry = parentEntry;
				Metadata = assemblyMetadata;
				AddAssemblyEntry(g);
			}
			#endregion

			#region Private
			#region Fields
			private Grid OuterGrid { get; set; }
			private Grid PluginAssembly { get; set; }
			#endregion

			#region Functions
			private void AddAssemblyEntry(IGadget g)
			{
				GUIBase assemblyContainer = g as GUIBase;
				if (assemblyContainer == null)
					throw new System.Exception("Error with layouts somewhere");

				LayoutID pluginAssembly = LayoutManager.RetrieveLayoutID("plugin_assembly_entry");
				LayoutManager.AddLayout(g, pluginAssembly);
				// AddLayout appends to the container, so the last child is taken to be the grid
				// this layout just created. Anything else aborts construction.
				PluginAssembly = assemblyContainer.ChildGadgets.LastOrDefault() as Grid;
				if (PluginAssembly == null)
					throw new System.Exception("Error with layouts somewhere");

				SetAssemblyData();
			}
			private void SetAssemblyData()
			{
				PluginAssembly.FindGadget<Label>("plugin_assembly_name").Caption = Metadata.Name;

				TextBox version = PluginAssembly.FindGadget<TextBox>("plugin_assembly_path");
				version.Text = Metadata.Path;
				version.DisableInput = true;

				PluginAssembly.FindGadget<Label>("plugin_assembly_version").Caption = "";

				Image warningsImage = PluginAssembly.FindGadget<Image>("plugin_assembly_warnings");
				// The error icon wins over the warning icon. With neither errors nor warnings, the
				// image still gets the warning path but is disabled below.
				warningsImage.ImagePath = Errors.Any() ? ErrorIconPath : WarningIconPath;
				if (!Errors.Any() && !Warnings.Any())
					warningsImage.RequestDisabled = true;
			}

			/// <summary>
			/// PluginEntry.UpdateColour calls this with the bundle's and the plugin's row colours,
			/// so each assembly row shows both ancestors' colours in its side columns.
			/// </summary>
			internal void ColourUpdated(Colour bundleColour, Colour pluginColour)
			{
				PluginAssembly.FindGadget<StackPanel>("bundle_colour_column").ContentColour = bundleColour;
				PluginAssembly.FindGadget<StackPanel>("plugin_colour_column").ContentColour = pluginColour;
			}
			#endregion
			#endregion
		}
	}
}
