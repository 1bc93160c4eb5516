/*
 * Builds and manages one collapsible bundle block: a header from the bundle_entry_header layout
 * above a body grid. The body holds one PluginEntry per plugin, and each of those holds
 * AssemblyEntry rows. Clicking the header toggles the body, and UpdateHeight sizes it from the
 * number of plugins listed and which of them are open. Assigning Colour pushes colours down
 * through every plugin to its assemblies. The load checkbox queues or unloads the bundle, then
 * asks every bundle entry to recompute its checkbox, because loading one bundle can block others
 * of the same name.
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
		private class BundleEntry
		{
			#region Public
			#region CSS
			[CSS("bundle_grid_dark")] public static Colour BundleGridDark { get; set; } = new Colour(0xFF343434);
			[CSS("bundle_grid_light")] public static Colour BundleGridLight { get; set; } = new Colour(0xFF4C4444);
			#endregion

			internal Colour Colour
			{
				get { return colour; }
				// Setting the colour at once repaints the colour columns of all child plugin and
				// assembly rows. Assigning null stores the value but repaints nothing.
				set
				{
					colour = value;
					UpdateColour();
				}
			}

			internal global::CorePlugins.GMPluginBundle Metadata { get; private set; }
			internal List<global::CorePlugins.LoadingErrors.BundleLoadError> Errors => global::CorePlugins.PluginWarningHandler.Errors.Select(e => e as global::CorePlugins.LoadingErrors.BundleLoadError).Where(e => e != null).Where(w => w.Metadata == Metadata).ToList();
			/// <summary>
			/// Gathers plugin-level errors and, through each plugin's ChildErrors, assembly-level
			/// errors, so the header icon reflects problems anywhere beneath the bundle.
			/// </summary>
			internal List<global::CorePlugins.LoadingErrors.BaseLoadWarning> ChildErrors => Plugins.SelectMany(a => a.Errors.Concat<global::CorePlugins.LoadingErrors.BaseLoadWarning>(a.ChildErrors)).ToList();
			
			internal List<global::CorePlugins.LoadingErrors.BundleLoadWarning> Warnings => global::CorePlugins.PluginWarningHandler.Warnings.Select(e => e as global::CorePlugins.LoadingErrors.BundleLoadWarning).Where(e => e != null).Where(w => w.Metadata == Metadata).ToList();
			internal List<global::CorePlugins.LoadingErrors.BaseLoadWarning> ChildWarnings => Plugins.SelectMany(a => a.Warnings.Concat<global::CorePlugins.LoadingErrors.BaseLoadWarning>(a.ChildWarnings)).ToList();

			internal Grid OuterGrid { get; set; }
			internal Grid BundleHeader { get; set; }
			internal Grid BundleBody { get; set; }
			public bool Open { get; private set; }
			internal List<PluginEntry> Plugins { get; set; } = new List<PluginEntry>();

			public BundleEntry(IGadget g, global::CorePlugins.GMPluginBundle bundleMetadata)
			{
				Metadata = bundleMetadata;
				AddBundleEntry(g, bundleMetadata);
			}
			#endregion
			#region Internal
			#region Functions
			/// <summary>
			/// Recomputes the load checkbox from global state. It is checked when the bundle is in
			/// the active set. It is deactivated, with a tooltip, when this bundle is not loaded
			/// but a different bundle object with the same name is. Example: bundles A and B share
			/// a name and A is loaded; B's box is deactivated, while A's stays usable so A can be
			/// unloaded.
			/// </summary>
			internal void DetermineCheckbox()
			{
				CheckBox bundleCheckbox = BundleHeader.FindGadget<CheckBox>("bundle_load");
				// Required bundles cannot be toggled, so their checkbox is disabled and no other
				// state is evaluated.
				if(Metadata.IsRequired)
				{
					bundleCheckbox.RequestDisabled = true;
					return;
				}
				if (bundleCheckbox == null)
				{
					SolbeTec.Core.Utils.YYDebug.Assert(false, "Could not find checkbox");
					return;
				}
				if (Metadata == null)
				{
					SolbeTec.Core.Utils.YYDebug.Assert(false, "Tag is not a GMPluginBundle");
					return;
				}
				bool disabled = false;
				// Matches by name and excludes this exact instance, so only a separate loaded
				// bundle with the same name counts.
				bool otherVersion = PluginManager.Bundles.Where(b => string.Equals(b.Name, Metadata.Name) && b != Metadata).Where(b => b.LoadState == global::CorePlugins.GMPluginBundle.eLoadState.Loaded).Any();
				string disabledText = "";
				if (Metadata.LoadState != global::CorePlugins.GMPluginBundle.eLoadState.Loaded)
				{
					if (otherVersion)
					{
						disabled = true;
						disabledText = "Cannot enable - another version of this bundle is already loaded";
					}
				}

				bundleCheckbox.SetChecked(global::CorePlugins.CorePlugins.ActivePluginBundles.Contains(Metadata));
				bundleCheckbox.Deactivated = disabled;
				// Clearing the tooltip when the box is enabled removes a message left over from an
				// earlier disabled state.
				bundleCheckbox.ToolTipCaption = disabled ? disabledText : null;
			}
			#endregion
			#endregion
			#region Private
			private Colour colour;

			#region Functions
			/// <summary>
			/// Order matters here. BundleBody must exist before AddPlugins, because each
			/// PluginEntry constructor closes its own body and calls back into UpdateHeight on this
			/// entry. Plugins must be added before SetHeaderData, whose icon reads ChildErrors and
			/// ChildWarnings from Plugins.
			/// </summary>
			private void AddBundleEntry(IGadget g, global::CorePlugins.GMPluginBundle bundleMetadata)
			{
				ScrollPanel bundleContainer = g as ScrollPanel;
				if (!(g is ScrollPanel))
					throw new System.Exception("Error with layouts somewhere");
				OuterGrid = new Grid(1, 0, "grid_container");
				OuterGrid.GridResizeMode = eGridResizeMode.ResizeGridHeight;
				OuterGrid.InsertRow(0, new GridLayout(1, eGridLayoutMode.Auto, false));

				LayoutID bundleHeader = LayoutManager.RetrieveLayoutID("bundle_entry_header");
				LayoutManager.AddLayout(OuterGrid[0, 0] as IGadget, bundleHeader);
				BundleHeader = OuterGrid[0, 0].ChildGadgets.LastOrDefault() as Grid;
				if (BundleHeader == null)
					throw new System.Exception("Error with layouts somewhere");

				BundleBody = new Grid(1, 0, "grid_container");
				AddPlugins(bundleMetadata);
				SetHeaderData(bundleMetadata);

				OuterGrid.InsertRow(1, new GridLayout(1, eGridLayoutMode.Auto, true));
				OuterGrid[0, 1].AddChildGadget(BundleBody);
				// Bundles start collapsed; with Open false, UpdateHeight sets the body height to
				// zero.
				CloseBody();

				BundleHeader.GUIFlags |= eGUIFlags.HandleMouseEvents;
				BundleHeader.OnMouseDown.DoEveryTime(OnMouseDown);

				bundleContainer.AddChildGadget(OuterGrid);

				DetermineCheckbox();
			}
			private void SetHeaderData(global::CorePlugins.GMPluginBundle bundleMetadata)
			{
				BundleHeader.FindGadget<Label>("bundle_name").Caption = bundleMetadata.Name + " - " + bundleMetadata.Version.Value;

				TextBox description = BundleHeader.FindGadget<TextBox>("bundle_description");
				description.Text = string.IsNullOrEmpty(bundleMetadata.Description) ? "No description given" : bundleMetadata.Description;
				if (string.IsNullOrEmpty(bundleMetadata.Description))
					description.FontStyleName = "Italic";
				description.DisableInput = true;

				BundleHeader.FindGadget<Button>("bundle_open_metadata").FontIcon = new global::Graphics.IconTTF("general_icon_font", "icon_gen_record_keys");
				Image warningsImage = BundleHeader.FindGadget<Image>("bundle_warnings");
				global::CorePlugins.GMPluginBundle.eLoadState loadState = bundleMetadata.LoadState;
				// Shows the error icon if this bundle or anything under it has errors, otherwise
				// the warning icon. The image is disabled below when no level has errors or
				// warnings.
				warningsImage.ImagePath = (Errors.Any() || ChildErrors.Any()) ? ErrorIconPath : WarningIconPath;
				BundleHeader.FindGadget<Image>("bundle_dependencies");
				if (!Errors.Any() && !Warnings.Any() && !ChildErrors.Any() && !ChildWarnings.Any())
					warningsImage.RequestDisabled = true;

				CheckBox bundleCheckbox = BundleHeader.FindGadget<CheckBox>("bundle_load");
				if (Metadata.IsRequired)
				{
					bundleCheckbox.RequestDisabled = true;
					// Returning here leaves required bundles without a change handler, so their
					// checkbox never queues or unloads anything.
					return;
				}
				bundleCheckbox.OnUpdated.DoEveryTime((bool _bool) =>
				{
					if (_bool)
						global::CorePlugins.CorePlugins.AddPluginBundlesToLoadQueue(new List<global::CorePlugins.GMPluginBundle>() { Metadata });
					else
						global::CorePlugins.CorePlugins.UnloadPluginBundle(Metadata);
					// Refreshes every bundle entry, because loading or unloading this bundle
					// changes whether same-named bundles may be enabled.
					DetermineCheckboxes();
				});
			}
			private void AddPlugins(global::CorePlugins.GMPluginBundle bundleMetadata)
			{
				foreach (global::CorePlugins.GMPlugin pluginMetadata in bundleMetadata.Plugins)
				{
					BundleBody.InsertRow(BundleBody.NumRows, new GridLayout(1, eGridLayoutMode.Auto, false));
					PluginEntry pluginEntry = new PluginEntry(this, BundleBody[0, BundleBody.NumRows - 1] as IGadget, pluginMetadata);
					// Rows alternate by index: row 0 dark, row 1 light, row 2 dark, and so on.
					pluginEntry.Colour = (BundleBody.NumRows - 1) % 2 == 0 ? PluginEntry.PluginGridDark : PluginEntry.PluginGridLight;
					BundleBody[0, BundleBody.NumRows - 1].ContentColour = pluginEntry.Colour;
					Plugins.Add(pluginEntry);
				}
			}

			void OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons) { TogglePluginBody(); }
			void TogglePluginBody()
			{
				Open = !Open;
				if (Open)
					OpenBody();
				else
					CloseBody();
			}
			internal void OpenBody()
			{
				BundleBody.RequestDisabled = false;
				Open = true;
				UpdateHeight();
			}
			internal void CloseBody()
			{
				BundleBody.RequestDisabled = true;
				Open = false;
				UpdateHeight();
			}
			/// <summary>
			/// The body height counts one BUNDLE_HEIGHT per plugin header plus one ASSEMBLY_HEIGHT
			/// per assembly of each open plugin. Example: three plugins, one of them open with two
			/// assemblies, gives 28*3 + 28*2 = 140 pixels. A closed bundle collapses to 0.
			/// </summary>
			internal void UpdateHeight()
			{
				if (Open)
				{
					int numPlugins = Plugins.Count;
					List<AssemblyEntry> assemblies = new List<AssemblyEntry>();
					foreach(PluginEntry plugin in Plugins)
						if(plugin.Open)
							assemblies.AddRange(plugin.Assemblies);
					int numAssemblies = assemblies.Count;
					BundleBody.Height = new GUIAlignmentInput(BUNDLE_HEIGHT * numPlugins + ASSEMBLY_HEIGHT * numAssemblies, eGUIAlignmentMode.Pixel, true);
				}
				else
					BundleBody.Height = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);
			}
			internal void UpdateColour()
			{
				if (Colour != null)
					foreach (PluginEntry pluginEntry in Plugins)
					{
						// ColourUpdated paints the plugin header with this bundle's colour.
						// UpdateColour then forwards both the bundle and plugin colours to that
						// plugin's assemblies.
						pluginEntry.ColourUpdated(Colour);
						pluginEntry.UpdateColour();
					}
			}
			#endregion
			#endregion
		}
	}
}
