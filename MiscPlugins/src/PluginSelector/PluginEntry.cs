/*
 * Builds one collapsible plugin block inside a bundle body: a header from the plugin_entry_header
 * layout above a body grid with one fixed-height AssemblyEntry row per required assembly. Clicking
 * the header toggles the body. Opening or closing first updates Open, then makes the parent
 * BundleEntry recompute its own height, because the bundle counts assembly rows only for open
 * plugins. Errors and warnings are recomputed on each read from the global warning handler.
 * ChildErrors and ChildWarnings add those of the assemblies, so the header icon covers both
 * levels.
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
		private class PluginEntry
		{
			#region Public
			#region CSS
			[CSS("plugin_grid_dark")] public static Colour PluginGridDark { get; set; } = new Colour(0xFF444444);
			[CSS("plugin_grid_light")] public static Colour PluginGridLight { get; set; } = new Colour(0xFF4C4C4C);
			#endregion

			internal Colour Colour { get; set; }
			private Grid OuterGrid { get; set; }
			private Grid PluginHeader { get; set; }
			private Grid PluginBody { get; set; }
			private BundleEntry ParentEntry { get; set; }
			internal global::CorePlugins.GMPlugin Metadata { get; private set; }
			internal List<global::CorePlugins.LoadingErrors.PluginLoadError> Errors => global::CorePlugins.PluginWarningHandler.Errors.Select(e => e as global::CorePlugins.LoadingErrors.PluginLoadError).Where(e => e != null).Where(w => w.Metadata == Metadata).ToList();
			/// <summary>
			/// Collects errors from the assembly rows only; plugin-level errors are in Errors.
			/// </summary>
			internal List<global::CorePlugins.LoadingErrors.BaseLoadWarning> ChildErrors => Assemblies.SelectMany(a => a.Errors).Cast<global::CorePlugins.LoadingErrors.BaseLoadWarning>().ToList();
			
			internal List<global::CorePlugins.LoadingErrors.PluginLoadWarning> Warnings => global::CorePlugins.PluginWarningHandler.Warnings.Select(e => e as global::CorePlugins.LoadingErrors.PluginLoadWarning).Where(e => e != null).Where(w => w.Metadata == Metadata).ToList();
			internal List<global::CorePlugins.LoadingErrors.BaseLoadWarning> ChildWarnings => Assemblies.SelectMany(a => a.Warnings).Cast<global::CorePlugins.LoadingErrors.BaseLoadWarning>().ToList();
			
			public bool Open { get; private set; }
			internal List<AssemblyEntry> Assemblies { get; set; } = new List<AssemblyEntry>();
			#endregion

			#region Internal
			public PluginEntry(BundleEntry parentEntry, IGadget g, global::CorePlugins.GMPlugin bundleMetadata)
			{
				ParentEntry = parentEntry;
				Metadata = bundleMetadata;
				AddPluginEntry(g);
			}
			#endregion

			#region Private
			/// <summary>
			/// PluginBody must exist before AddAssemblies fills it. Assemblies must be added before
			/// SetHeaderData reads ChildErrors and ChildWarnings for the icon.
			/// </summary>
			private void AddPluginEntry(IGadget g)
			{
				GUIBase bundleContainer = g as GUIBase;
				if (!(g is GUIBase))
					throw new System.Exception("Error with layouts somewhere");
				OuterGrid = new Grid(1, 0, "grid_container");
				OuterGrid.GridResizeMode = eGridResizeMode.ResizeGridHeight;
				OuterGrid.InsertRow(0, new GridLayout(1, eGridLayoutMode.Auto, true));

				LayoutID pluginHeader = LayoutManager.RetrieveLayoutID("plugin_entry_header");
				LayoutManager.AddLayout(OuterGrid[0, 0] as IGadget, pluginHeader);
				PluginHeader = OuterGrid[0, 0].ChildGadgets.LastOrDefault() as Grid;
				if (PluginHeader == null)
					throw new System.Exception("Error with layouts somewhere");

				PluginBody = new Grid(1, 0, "grid_container");
				AddAssemblies();
				SetHeaderData();

				OuterGrid.InsertRow(1, new GridLayout(1, eGridLayoutMode.Auto, true));
				OuterGrid[0, 1].AddChildGadget(PluginBody);
				// Starts collapsed. This also calls the parent's UpdateHeight, which needs the
				// parent's BundleBody to exist already.
				CloseBody();

				PluginHeader.GUIFlags |= eGUIFlags.HandleMouseEvents;
				PluginHeader.OnMouseDown.DoEveryTime(OnMouseDown);
				PluginHeader.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);

				bundleContainer.AddChildGadget(OuterGrid);
			}
			private void SetHeaderData()
			{
				PluginHeader.FindGadget<Label>("plugin_name").Caption = Metadata.Name;

				Image warningsImage = PluginHeader.FindGadget<Image>("plugin_warnings");
				warningsImage.ImagePath = (Errors.Any() || ChildErrors.Any()) ? ErrorIconPath : WarningIconPath;
				if (!Errors.Any() && !Warnings.Any() && !ChildErrors.Any() && !ChildWarnings.Any())
					warningsImage.RequestDisabled = true;
			}
			private void AddAssemblies()
			{
				foreach (global::CorePlugins.GMPluginAssembly assemblyMetadata in Metadata.RequiredAssemblies)
				{
					// Assembly rows use a fixed ASSEMBLY_HEIGHT pixel height, matching the
					// per-assembly term the bundle uses when sizing its body.
					PluginBody.InsertRow(PluginBody.NumRows, new GridLayout(ASSEMBLY_HEIGHT, eGridLayoutMode.Pixel, true));
					AssemblyEntry assemblyEntry = new AssemblyEntry(this, PluginBody[0, PluginBody.NumRows - 1] as IGadget, assemblyMetadata);
					assemblyEntry.Colour = (PluginBody.NumRows - 1) % 2 == 0 ? AssemblyEntry.AssemblyGridDark : AssemblyEntry.AssemblyGridLight;
					PluginBody[0, PluginBody.NumRows - 1].ContentColour = assemblyEntry.Colour;
					Assemblies.Add(assemblyEntry);
				}
			}

			void OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons) { ToggleBody(); }
			void ToggleBody()
			{
				Open = !Open;
				if (Open)
					OpenBody();
				else
					CloseBody();
			}
			/// <summary>
			/// Open is set before the parent recalculates, so the bundle now includes this plugin's
			/// assemblies. Example: two assemblies give this body 28*2 = 56 pixels.
			/// </summary>
			internal void OpenBody()
			{
				Open = true;
				ParentEntry.UpdateHeight();
				PluginBody.Height = new GUIAlignmentInput(ASSEMBLY_HEIGHT * Assemblies.Count, eGUIAlignmentMode.Pixel, true);
				PluginBody.RequestDisabled = false;
			}
			internal void CloseBody()
			{
				Open = false;
				ParentEntry.UpdateHeight();
				PluginBody.Height = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);
				PluginBody.RequestDisabled = true;
			}
			/// <summary>
			/// Runs only once both the bundle and plugin colours are set, and passes both to each
			/// assembly row's colour columns.
			/// </summary>
			internal void UpdateColour()
			{
				if (ParentEntry.Colour != null && Colour != null)
					foreach (AssemblyEntry assemblyEntry in Assemblies)
						assemblyEntry.ColourUpdated(ParentEntry.Colour, Colour);
			}
			/// <summary>
			/// Paints this header's bundle column with the bundle colour that
			/// BundleEntry.UpdateColour passes in.
			/// </summary>
			internal void ColourUpdated(Colour colour)
			{
				PluginHeader.FindGadget<StackPanel>("bundle_colour_column").ContentColour = colour;
			}
			#endregion
		}
	}
}
