/*
 * Builds and runs a settings window with a navigation tree of categories on the left and, on the
 * right, a detail tree holding one gadget per preference of the selected category. Preferences
 * come from throwing OnGetSettings with a dotted path or a ".*" pattern. Each gadget comes either
 * from SettingsGadgetFactory or from a "settings_layout_<type>" layout set up by the matching
 * entry of m_gadgetSetupFuncs, and is recorded in m_valueGadgets. Editing a gadget enables Apply
 * through SetApply. OK or Apply then reads every recorded gadget back, converts its value by
 * preference type, hands it to OnSaveSetting and has PreferencesManager save. Built detail trees
 * are cached per navigation path in m_contentTreeMap and are discarded on refresh, restore
 * defaults or close.
 */
#region Using Statements
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.Graphics;
using global::Graphics.Text;
using global::Core.CoreOS.FileAPI;
#endregion

namespace SolbeTec.Plugins.MiscPlugins
{
	/// <summary>
	/// Owns both trees and every gadget made for them; all state below lives for the life of one
	/// settings window and is cleared when that window closes.
	/// </summary>
	class SettingsTree : SolbeTec.GUI.Gadgets.Settings.TormeViaSync.IOptionsSaver
	{
		private const string AppIconWarningTitleKey = "Warning_AppIconAlpha_Title";
		private const string AppIconWarningMessageKey = "Warning_AppIconAlpha_Message";
		/// <summary>
		/// Handed to SettingsGadgetFactory.CreateGadget for each factory-built gadget and copied
		/// into ImageCopyInfo when a picked image is queued for copying.
		/// </summary>
		public GMOptionsBase OptionsId;

		#region Fields
		internal Window m_window { get; set; }
		internal TreeView m_tree { get; set; }
		/// <summary>
		/// Keys are preference paths with the ownership prefix removed, such as "Code Editor" or
		/// "Code Editor.Keys", so every preference sharing a category reuses one node.
		/// </summary>
		internal Dictionary<string, TreeViewNode> m_nodeLookup; // namespace to node 
		internal IWindowInterface m_WindowManager { get; set; }
		/// <summary>
		/// Holds each gadget built for every detail page visited since the last refresh or close;
		/// SetPreferences saves from it, UpdatePreference searches it and layout mediators are fed
		/// from it.
		/// </summary>
		internal List<SettingsEntry> m_valueGadgets;
		/// <summary>
		/// Chooses the setup routine for a layout-built gadget by preference type; a type with no
		/// entry leaves the gadget unset and CreateSettingsGadget throws.
		/// </summary>
		private Dictionary<ePrefType, PrefGadgetSetup> m_gadgetSetupFuncs;

		internal TreeView m_contentTree;
		private Grid m_contentGrid;
		private Label m_contentLabel;
		/// <summary>
		/// Category nodes of the detail tree currently being built, keyed by their path below the
		/// navigation depth; cleared whenever a new detail tree is started, so a lookup never
		/// returns a node from another cached tree.
		/// </summary>
		private Dictionary<string, TreeViewNode> m_contentNodeLookup; // namespace to content node
		/// <summary>
		/// One detail TreeView per navigation path, so that revisiting a category reuses its
		/// gadgets instead of building them again.
		/// </summary>
		private Dictionary<string, TreeView> m_contentTreeMap;
		/// <summary>
		/// The single colour dialog kept open for this window, or null; a newly opened dialog
		/// closes the previous one first.
		/// </summary>
		private Window m_dialogWindow;

		public Window Window
		{
			get { return m_window; }
		}

		/// <summary>
		/// Native CSS only attribute that allows each SettginsTree instantiator to map the prefs to the relevant help pages.
		/// </summary>
		[CSS("help_tags", "set of preference path to help tag pairs for help lookup", eCSSMode.Style)]
		public string[] PrefsHelpTags { get; set; }
		/// <summary>
		/// Listeners receive a path or a ".*" pattern and must return a List of path and Preference
		/// pairs; the result is cast with "as", so any other return type arrives as null.
		/// </summary>
		internal WeakEvent<GetSettingsList> OnGetSettings = new WeakEvent<GetSettingsList>();
		/// <summary>
		/// Receives each preference name with its converted value during a save; with no listener
		/// the values are dropped and nothing is stored.
		/// </summary>
		internal WeakEvent<SaveSettingValue> OnSaveSetting = new WeakEvent<SaveSettingValue>();
		/// <summary>
		/// Reverse of m_nodeLookup, letting GetHelpTag walk from a selected navigation node to its
		/// preference path.
		/// </summary>
		private Dictionary<TreeViewNode, string> m_prefFromNodeLookup = new Dictionary<TreeViewNode, string>();
		/// <summary>
		/// Caption for a navigation node that groups settings sitting directly in a category, and
		/// the second segment ShowSetting tries first for a one-segment path.
		/// </summary>
		const string kGeneralSettings = "Settings";

		/// <summary>
		/// Sequence of tab pane (left pane) top level items weighting.
		/// </summary>
		public static Dictionary<string, int> m_categoryWeighting = new Dictionary<string, int>()
		{
			{ "General Settings", 1 },
			{ "Start Page", 5 },
			{ "General", 10 },
			{ "Drag and Drop", 20 },
			{ "Image Editor", 30 },
			{ "Sprite Editor", 40 },
			{ "Font Editor", 57},
			{ "Object Editor", 50 },
			{ "Script Editor", 55 },
			{ "Room Editor", 60 },
			{ "Spline Editor", 70 },
			{ "Tile Sets Editor", 80 },
			{ "Timelines", 90 },
			{ "Extension Editor", 100 },
			{ "Resource Tree", 110 },
			{ "Text Editors", 120 },
			{"Code Editor", 10},
			{"Visual Editor", 20},
			{"debug", 100},
			{ "Languages", 130 },
			{ "Feather Settings", 135 },
			{ "Marketplace", 140},
			{ "Platform Settings", 150 },
			{ "Plugins", 160 },
			{ "Runtime Feeds", 170 },
			{ "Master", 1},
			{"Redefine Keys", 180},
			{ "Cronus", 190},
			{"Beta Channel", int.MaxValue},
		};


		#endregion
		#region Internal Classes
		/// <summary>
		/// Ties a preference and its attributes to the gadget whose value is read back on save;
		/// Attributes selects how SetPreferenceFromGadget converts that value.
		/// </summary>
		internal class SettingsEntry
		{
			public Preference Pref;
			public GUIBase ValueGadget;
			public Prefs Attributes;
			public SettingsEntry(Preference _pref, Prefs _attr, GUIBase _gadget)
			{
				Pref = _pref;
				ValueGadget = _gadget;
				Attributes = _attr;
			}
		};

		/// <summary>
		/// Tag of each detail subnode: Namespace is the preference path without its ownership
		/// prefix, matched by ShowSetting, and Weighting orders siblings in CompareTreeNodesWeight.
		/// </summary>
		protected class ContentNodeTag
		{
			public string Namespace;
			public int Weighting;
			public ContentNodeTag(string _namespace, int _weighting)
			{
				Namespace = _namespace;
				Weighting = _weighting;
			}
		}

		/// <summary>
		/// A copy deferred until save: the image_path picker stores it on the Image gadget's Tag,
		/// and SetPreferenceFromGadget performs the copy when it finds it there.
		/// </summary>
		class ImageCopyInfo
		{
			public string srcPath;
			public string destPath;
			public GMOptionsBase optionsId;
			public ImageCopyInfo(string _src, string _dest, GMOptionsBase _optionsId = null)
			{
				this.srcPath = _src;
				this.destPath = _dest;
				this.optionsId = _optionsId;
			}
		}

		/// <summary>
		/// Returns true when the value gadget is of the expected kind and was set up; false, or an
		/// exception, makes CreateSettingsGadget throw SettingsTreeException for that preference.
		/// </summary>
		private delegate bool PrefGadgetSetup(SettingsEntry _entry, GUIBase _containerGadget);
		#endregion

		/// <summary>
		/// Builds the window from _layout, whose first gadget is taken as the Window. The gadgets
		/// "settings_tree", "content_tree", "content_label" and "settings_content_grid" are fetched
		/// with "as" and then used directly, so a layout lacking any of them throws here.
		/// </summary>
		public SettingsTree(ModulePackage _ide, string _layout, string _localiseTitle = null, string[] _localiseArgs = null, bool _argsNeedLocalisation = true)
		{
			m_WindowManager = _ide.WindowManager;
			List<IGadget> gads = m_WindowManager.CreateLayout(_layout);
			m_window = gads[0] as Window; //the main window of every settings layout
			if (!String.IsNullOrEmpty(_localiseTitle))
			{
				m_window.LocaliseTitle = _localiseTitle;

				if (_localiseArgs != null)
				{
					m_window.WindowTitleBar.LocalisationArguments = _localiseArgs;
					m_window.WindowTitleBar.ArgsNeedLocalisation = _argsNeedLocalisation;
				}
			}
			m_tree = m_window.FindGadget("settings_tree", true) as TreeView;
			m_tree.AcceptDraggedNodes = false;
			m_tree.ClearSelectionOnEmptyClick = false;

			// GameOptionsTree instances get no Restore Defaults handler, even when the layout has
			// the button.
			if (!(this is GameOptionsTree))
			{
				Button restoreButton = m_window.FindGadget<Button>("restore_defaults", true);
				if (restoreButton != null)
				{
					restoreButton.OnButtonClick.DoEveryTime(RestoreDefaults);
				}
			}
			Button okButton = m_window.FindGadget("pref_ok_button", true) as Button;
			Button cancelButton = m_window.FindGadget("pref_cancel_button", true) as Button;
			Button applyButton = m_window.FindGadget("pref_apply_button", true) as Button;
			if (okButton != null)
				okButton.OnButtonClick.DoEveryTime(() =>
				{
					// Apply stays deactivated until a gadget calls SetApply, so an active Apply
					// means unsaved edits: SaveSettings(true) stores them and closes; with no
					// edits OK only closes.
					if (!applyButton.Deactivated)
					{
						SaveSettings(true);
					}
					else
					{
						this.Close();
					}
				});
			if (cancelButton != null)
				cancelButton.OnButtonClick.DoEveryTime(CancelSettings);
			if (applyButton != null)
			{
				// Starts deactivated and is deactivated again after each Apply, so the next edit
				// is what re-enables it.
				applyButton.Deactivated = true;
				applyButton.OnButtonClick.DoEveryTime(() => { SaveSettings(false); applyButton.Deactivated = true; });
			}

			// Both the close and destroy events run WindowCloseEvent; the second run finds the
			// collections already empty and the dialog field null, so it has nothing left to do.
			m_window.OnCloseBegin.DoEveryTime(new Window.OnCloseDelegate(WindowCloseEvent));
			m_window.OnDestroyed.DoEveryTime((GUIBase _g) => { WindowCloseEvent(); });

			m_nodeLookup = new Dictionary<string, TreeViewNode>();
			m_valueGadgets = new List<SettingsEntry>();

			// Several preference types share a setup routine: the two extra string types use the
			// plain text box and two further types use the filename picker. Hidden and children
			// types have no entry because CreateSettingsGadget returns null for them first.
			m_gadgetSetupFuncs = new Dictionary<ePrefType, PrefGadgetSetup>()
			{
				{ePrefType.boolean,             PrefSetup_boolean},
				{ePrefType.slider,              PrefSetup_slider},
				{ePrefType.box,                 PrefSetup_box},
				{ePrefType.text_multiline,      PrefSetup_text_multiline},
				{ePrefType.text_multiline_loc,  PrefSetup_text_multiline_loc},
				{ePrefType.text_multiline_standalone,  PrefSetup_text_multiline_standalone},
				{ePrefType.text_int,            PrefSetup_text_int},
				{ePrefType.text_float,          PrefSetup_text_float},
				{ePrefType.text_string,         PrefSetup_text_string},
				{ePrefType.html5index,          PrefSetup_text_string},
				{ePrefType.html5loading,        PrefSetup_text_string},
				{ePrefType.text_filtered,		PrefSetup_text_filtered},
				{ePrefType.text_path,           PrefSetup_text_path},
				{ePrefType.text_filename,       PrefSetup_text_filename},
				{ePrefType.ps4_share_param,     PrefSetup_text_filename},
				{ePrefType.switch_authoring_editor, PrefSetup_text_filename},
				{ePrefType.text_date,           PrefSetup_text_date},
				{ePrefType.text_email,          PrefSetup_text_email},
				{ePrefType.weblink,            PrefSetup_weblink},
				{ePrefType.label,				PrefSetup_label},
				{ePrefType.text_ip,             PrefSetup_text_ip},
				{ePrefType.text_password,       PrefSetup_text_password},
				{ePrefType.text_id,             PrefSetup_text_id},
				{ePrefType.text_hex,            PrefSetup_text_hex},
				{ePrefType.colour,              PrefSetup_colour},
				{ePrefType.Enum,                PrefSetup_Enum},
				{ePrefType.image_path,          PrefSetup_image_path},
				{ePrefType.font,                PrefSetup_font},
				{ePrefType.button,              PrefSetup_button}
			};

			// The layout's own content tree only fills the pane until the first navigation
			// selection detaches it and puts a built or cached tree in its place.
			m_contentTree = m_window.FindGadget("content_tree", true) as TreeView;
			m_contentTree.StyleName = "settings_treeview";
			m_contentLabel = m_window.FindGadget("content_label", true) as Label;
			m_contentGrid = m_window.FindGadget("settings_content_grid", true) as Grid;
			m_contentTree.AcceptDraggedNodes = false;
			m_contentNodeLookup = new Dictionary<string, TreeViewNode>();
			m_contentTreeMap = new Dictionary<string, TreeView>();


			// Selecting a navigation node is what builds and shows a detail page; a language
			// change only rebuilds the detail caption.
			m_tree.OnNodeSelected.DoEveryTime(new NodeSelectedCallback(NavTreeNodeSelected));
			Language.OnLanguageUpdated.DoEveryTime(OnLanguageUpdated);
		}

		// Refreshes the localised title of the detail pane
		void OnLanguageUpdated()
		{
			// The label's Tag holds the path last shown, so the caption is rebuilt from the same
			// path with strings of the new language.
			if (m_contentLabel != null)
			{
				UpdateLocalisedSettingsPathName(m_contentLabel.Tag as string);
			}
		}


		#region Events
		/// <summary>
		/// Matches the signature of the gadgets' string change events; the value is ignored and the
		/// Apply button is looked up on each call.
		/// </summary>
		internal void SetApply(string _value)
		{
			Button ApplyButton = m_window.FindGadget("pref_apply_button", true) as Button;
			if (ApplyButton != null)
			{
				ApplyButton.Deactivated = false;
			}
		}
		/// <summary>
		/// Given to factory gadgets so they can store immediately; saves without closing and does
		/// not touch the Apply button.
		/// </summary>
		public void ForceSave(string _value)
		{
			SaveSettings(false);
		}
		#endregion

		internal void Close()
		{
			if (m_window != null)
				m_window.Close();
		}
		/// <summary>
		/// Destroys every cached detail tree, the displayed one included, and drops all lookups so
		/// no gadget of this window can be saved or updated afterwards.
		/// </summary>
		private void WindowCloseEvent()
		{
			foreach (var tree in m_contentTreeMap.Values)
				(tree as GUIStyle).Destroy();

			m_contentTreeMap.Clear();
			m_valueGadgets.Clear();
			m_contentNodeLookup.Clear();
			m_nodeLookup.Clear();
			m_prefFromNodeLookup.Clear();
			CloseColourDialog();
		}

		/**
		 * @func RefreshContent
		 * @desc Destroy and recreate the options content
		 */
		internal void RefreshContent()
		{
			// Do full destroy here - eg. needed for markplace options where we may need to quickly recreate lots
			// of random plugin options - takes too long if we don't destroy right away.
			foreach (var tree in m_contentTreeMap.Values)
				(tree as GUIStyle).Destroy();

			// Unlike WindowCloseEvent the navigation lookups are kept, so the navigation tree
			// stays intact and only detail pages are rebuilt.
			m_contentTreeMap.Clear();
			m_valueGadgets.Clear();
			m_contentNodeLookup.Clear();

			// With the cache empty, reselecting the remembered node builds its page afresh; if
			// nothing was selected the call only clears the selection state.
			NavTreeNodeSelected(this.m_selectedNode);
		}

		private void CancelSettings()
		{
			m_window.Close();
		}

		protected virtual void SaveSettings(bool _bCloseWindow)
		{
			// SetPreferences runs between UpdateBegin and UpdateEnd, and only then is the store
			// written. If a gadget fails to convert, SetPreferences throws before UpdateEnd and
			// Save, so nothing is written and the window stays open.
			PreferencesManager.UpdateBegin();
			SetPreferences();
			PreferencesManager.UpdateEnd();
			PreferencesManager.Save("${user_directory}", true);

			// Options now saved in project per scale and local/main options
			if (this is GameOptionsTree)
			{
				IDE.SaveProjectIncremental((Action<bool>)null);
			}

			if (_bCloseWindow)
			{
				m_window.Close();
			}
		}

		protected void SetPreferences()
		{
			// Processes entries in the order they were recorded; when one fails, those before it
			// have already been handed to OnSaveSetting.
			foreach (var tuple in m_valueGadgets)
			{
				bool found = false;
				string error = "";
				try
				{
					found = SetPreferenceFromGadget(tuple.Pref, tuple.Attributes.GadgetType, tuple.ValueGadget);
					if (!found)
						error = "unhandled ePrefType";
				}
				catch (Exception e)
				{
					error = e.ToString();
				}

				// Both an exception and an unhandled type become a SettingsTreeException naming
				// the preference, its type and the reason.
				if (found == false)
				{
					throw new SettingsTreeException(string.Format("Failed to set preference:{0} of type:{1} : {2}", tuple.Pref.name, tuple.Pref.Attributes.GadgetType, error));
				}
			}
		}

		/// <summary>
		/// Use the plugin settings interface to save the setting value.
		/// </summary>
		/// <param name="_name"></param>
		/// <param name="_value"></param>
		private void SaveSetting(string _name, object _value)
		{
			if (OnSaveSetting.HasListeners)
			{
				OnSaveSetting.Throw(_name, _value);
			}
		}



		/// <summary>
		/// Factory gadgets implementing ISettingsGadget report their own value whatever the type;
		/// every other gadget is converted by prefType. Returns false only for types outside the
		/// switch, such as hidden or children.
		/// </summary>
		private bool SetPreferenceFromGadget(Preference _pref, ePrefType prefType, GUIBase _valueGadget)
		{
			string key = _pref.name;
			GUIBase gadget = _valueGadget;

			ISettingsGadget settingsGadget = gadget as ISettingsGadget;
			if (settingsGadget != null)
			{
				System.Object value = settingsGadget.GetSettings();
				SaveSetting(key, value);
				return true;
			}



			switch (prefType)
			{
				case ePrefType.boolean:
					CheckBox check = gadget as CheckBox;
					SaveSetting(key, check.Checked);
					break;
				case ePrefType.Enum:
					{
						// The gadget's text is parsed by member name, case-sensitively, into the
						// attribute's enum type, so text naming no member throws and fails the
						// whole save.
						string value = gadget is ListBox list ? list.ValueToString() : (gadget as IInputGadget).ValueToString();
						System.Object e = Enum.Parse(_pref.Attributes.ReturnType, value, false);
						SaveSetting(key, e);
					}
					break;
				case ePrefType.font:
					{
						string value = (gadget as IInputGadget).ValueToString();
						SaveSetting(key, value);
					}
					break;
				case ePrefType.button:
					// A button has no value of its own; false is stored only so that the
					// preference is handled.
					SaveSetting(key, false);
					break;
				case ePrefType.slider:
					Slider slider = gadget as Slider;
					// MinDragIncrement is 1.0 only when PrefSetup_slider found a true leading
					// flag; then 3.6 is stored as the int 4, and Math.Round takes 2.5 to 2.
					if (slider.MinDragIncrement == 1.0f)
					{
						// Round to integer if step size is 1.0
						SaveSetting(key, (int)Math.Round(slider.SliderValue));
					}
					else
					{
						SaveSetting(key, slider.SliderValue);
					}
					break;
				case ePrefType.text_date:
					// The text is parsed as a date and saved; a bad date still fails the save.
					SaveSetting(key, Convert.ToDateTime((gadget as IInputGadget).ValueToString()));
					break;
				case ePrefType.text_int:
				case ePrefType.text_float:
				// Text that does not parse throws here, which SetPreferences reports as a failed
				// preference.
				case ePrefType.text_hex:
					{
						string value = (gadget as IInputGadget).ValueToString();
						if (prefType == ePrefType.text_float)
						{
							float num = Convert.ToSingle(value);
							SaveSetting(key, num);
						}
						else if (prefType == ePrefType.text_int)
						{
							int num = Convert.ToInt32(value);
							SaveSetting(key, num);
						}
						else if (prefType == ePrefType.text_hex)
						{
							// The text is read as base 16 into a long, so "ff" is stored as 255;
							// SetupNumericTextBox shows the value the same way.
							long num = Convert.ToInt64(value, 16);
							SaveSetting(key, num);
						}
					}
					break;

				case ePrefType.colour:
					ColourSelectButton csb = gadget as ColourSelectButton;
					SaveSetting(key, csb.SelectedColour);
					break;

				case ePrefType.text_multiline:
				case ePrefType.text_multiline_loc:
				case ePrefType.text_multiline_standalone:

				case ePrefType.text_path:
				case ePrefType.text_filename:
				case ePrefType.ps4_share_param:
				case ePrefType.switch_authoring_editor:
				case ePrefType.text_email:
				case ePrefType.text_ip:
				case ePrefType.text_id:

				case ePrefType.text_filtered:
				case ePrefType.text_string:
				case ePrefType.html5index:
				case ePrefType.html5loading:
					{
						string value = (gadget as IInputGadget).ValueToString();
						SaveSetting(key, value);
						break;
					}
				case ePrefType.text_password:
					{
						// Save password using user's salt
						string password = EncryptionUtil.Encrypt((gadget as StackPanel).FindGadget<TextBox>("password_box", true).ValueToString(), _pref.Attributes.Encryption, IDE.CurrentUser.EncryptionSalt);
						SaveSetting(key, password);
					}
					break;

				case ePrefType.image_path:
					{
						// Full path and filename of file selected
						Image image = (_valueGadget as Image);
						string imagePath = image.ImagePath;

						// Get current options path (project or current global)
						string imagePathBase = FileSystem.PlatformSafePath(MacroExpansion.Expand("${options_dir}"));
						string imagePathBaseFromSplit = FileSystem.PlatformSafePath(MacroExpansion.Expand("${base_options_dir}"));

						// Convert full image path to just the filename 
						if (imagePath.StartsWith(imagePathBase))
						{
							imagePath = FileIO.ResourceReferencePath("${options_dir}" + imagePath.Split(new string[] { imagePathBase }, StringSplitOptions.None).Last());
						}
						else if (imagePath.StartsWith(imagePathBaseFromSplit))
						{
							imagePath = FileIO.ResourceReferencePath("${base_options_dir}" + imagePath.Split(new string[] { imagePathBaseFromSplit }, StringSplitOptions.None).Last());
						}

						string origPath = FileSystem.PlatformSafePath(MacroExpansion.Expand((string)_pref.value));
						string defaultSketchPath = MacroExpansion.Expand(RalvoVel.Combine("${current_skin}", "Images", "IDE_Toolbar", "icon_IDE_save.png"));

						// An unchanged path, the raw stored value or the default toolbar image
						// leaves the preference untouched while still counting as handled.
						if (origPath == imagePath || (string)_pref.value == imagePath || imagePath == defaultSketchPath)
						{
							// Nothing changed, leave prefs alone
							break;
						}

						// If a path to copy from is set, then copy image to it - used to automatically store Sketch in global improvement options
						ImageCopyInfo copyInfo = image.Tag as ImageCopyInfo;
						// A pending copy stores its destination in the setting and writes the file
						// now, inside a source control action that first adds the target directory
						// and is ended once the write is queued.
						if (copyInfo != null)
						{
							string srcPath = copyInfo.srcPath;
							string destPath = copyInfo.destPath;
							SaveSetting(key, destPath);

							string destCopyPath = MacroExpansion.Expand(_pref.value.ToString());
							string srcExt = RalvoVel.GetExtension(srcPath);
							string destExt = RalvoVel.GetExtension(destCopyPath);

							ImageFormat format = ImageFormat.NONE;
							TelvoTia image2 = null;

							// When the extensions differ, ignoring case, the source is loaded and
							// saved again in the format for the target extension; otherwise the
							// file is copied unchanged.
							if (!srcExt.Equals(destExt, StringComparison.OrdinalIgnoreCase))
							{
								image2 = TelvoTia.FromFilename(srcPath);
								format = TelvoTia.GetImageFormat(destExt);
							}

							SourceControlAction act = new SourceControlAction("Settings:image_path copy", null);
							act.AddDirectory(RalvoVel.GetDirectoryName(destCopyPath));

							if (image2 != null && format != ImageFormat.NONE)
								act.SaveImageFile(destCopyPath, image2, format);
							else
								act.CopyFile(srcPath, destCopyPath);
							act.End(true);
						}
						else
						{
							SaveSetting(key, imagePath);
						}
					}
					break;
				case ePrefType.weblink:
				case ePrefType.label:
					{
						// Links and labels carry no value, so they are reported as handled without
						// saving.
						return true;	//Non-Op
					}

				case ePrefType.box:
					{
						// Box rows store nothing but still count as handled.
						break;
					}

				default:
					{
						// Reaching here makes SetPreferences throw with "unhandled ePrefType".
						return false;
					}

			}
			return true;
		}

		private void ClearContentGrid()
		{
			// Cell [1,1] holds the detail page; each collection is copied first so destroying an
			// item while looping does not change the list being walked.
			GUIBase cell = m_contentGrid[1, 1];
			foreach (GUIBase gadget in cell.ChildGadgets.ToList())
				(gadget as GUIStyle).Destroy();
			foreach (GUIBase gadget in cell.Gadgets.ToList())
				(gadget as GUIStyle).Destroy();
			foreach (GUIBase window in cell.ChildWindows.ToList())
				(window as GUIStyle).Destroy();
		}
		public void AddToContentGrid(GUIBase gadget)
		{
			// The current detail tree is detached before clearing so the destroy pass cannot
			// destroy a tree still cached in m_contentTreeMap. Passing any other gadget also
			// forgets m_contentTree, so RestoreDefaults and RefreshPage do nothing until the next
			// selection.
			if (m_contentTree != null && m_contentTree != gadget)
			{
				m_contentTree.RemoveFromParent();
				m_contentTree = null;
			}
			ClearContentGrid();

			m_contentGrid[1, 1].AddChildGadget(gadget);
		}
		public void SetContentLabel(string localisedLabel)
		{
			m_contentLabel.LocalisationCaption = localisedLabel;
		}
		#region Navigation TreeView
		/// <summary>
		/// The last navigation node passed to NavTreeNodeSelected, possibly null; RefreshContent
		/// reselects it and GetHelpTag starts its walk from it.
		/// </summary>
		TreeViewNode m_selectedNode = null;
		/// <summary>
		/// Detaches the old page, updates the caption, then shows the cached page for the node's
		/// tag path or builds one and caches it. Closing the colour dialog and PostProcessGadgets
		/// follow every selection, even for a node with no path.
		/// </summary>
		private void NavTreeNodeSelected(TreeViewNode _node)
		{
			m_selectedNode = _node;
			if (_node == null) return;
			//which options we want to view?
			string path = _node.Tag as string;


			if (m_contentTree != null)
			{
				m_contentTree.RemoveFromParent();
				m_contentTree = null;
			}
			// Returns the number of dot-separated tokens in the path, "*" included: "Code
			// Editor.Keys" gives 2 and "Code Editor.*" also gives 2.
			int pathDepth = UpdateLocalisedSettingsPathName(path);

			if (!_node.Expanded)
				_node.Expand();

			if (path != null)
			{
				//Lookup whether our UI content tree has already being created.
				if (!m_contentTreeMap.TryGetValue(path, out m_contentTree))
				{
					m_contentTree = new TreeView();
					m_contentTree.StyleName = "settings_treeview";
					m_contentTree.AcceptDraggedNodes = false;
					m_contentTree.RootNode.StyleName = "settings_content_node";
					//matches the label in the subnode
					m_contentTree.RootNode.DefaultInsetMargin = new GUIAlignmentInput(4.0f, eGUIAlignmentMode.Pixel, true);
					// Category nodes belong to one tree, so the lookup restarts with each new
					// tree.
					m_contentNodeLookup.Clear();

					m_contentTree.HandleMouseEvents = false;
					m_contentTree.Height = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage, false);


					// A normal path "A.B" asks for all its descendants as "A.B.*". A path already
					// ending in ".*" marks a category's own settings and is used as it stands,
					// with exact set.
					string matchStr = path + ".*";
					bool exact = false;
					if (path.EndsWith(".*"))
					{
						exact = true;
						matchStr = path;
					}

					m_contentTree.Tag = path;
					var SettingsEntries = new List<KeyValuePair<string, Preference>>();

					if (OnGetSettings.HasListeners)
					{
						SettingsEntries = OnGetSettings.Throw(path) as List<KeyValuePair<string, Preference>>;

						// The plain path is tried first; its answer is kept only when it is a
						// single group preference that a factory gadget can draw, otherwise the
						// ".*" pattern is queried instead.
						if (SettingsEntries.Count != 1 || !SettingsEntries[0].Value.Attributes.hasChild || SettingsGadgetFactory.FindGadgetType(SettingsEntries[0].Value) == null)
						{
							SettingsEntries = OnGetSettings.Throw(matchStr) as List<KeyValuePair<string, Preference>>;
						}

					}

					if (exact)
					{
						var list = new List<KeyValuePair<string, Preference>>();

						foreach (var item in SettingsEntries)
						{
							// Counts dots in the full key, keeping only settings directly in the
							// category: "machine.General.autosave" has two and is kept, while
							// "machine.General.Sub.x" has three and is left out.
							var tokenCount = item.Key.Split('.').Length - 1;
							if (tokenCount == 2) list.Add(item);
						}

						// Depth 2 here drops the ownership prefix and category, so
						// "machine.General.autosave" sits at top level with no category node.
						PopulateContentTree(list, pathDepth);
					}
					else
					{
						// Depth is one past the path tokens: for "A.B" the call gets 3, so
						// "machine.A.B.x" sits at top level and "machine.A.B.C.x" goes under a
						// category node "C".
						PopulateContentTree(SettingsEntries, pathDepth + 1);
					}


					m_contentTreeMap.Add(path, m_contentTree);
				}
				AddToContentGrid(m_contentTree as GUIBase);
			}
			//Close this any time a we change the detail content
			//ie/ @see WindowCloseEvent
			CloseColourDialog();

			// Hook for subclasses, run after every selection once the page is in place.
			PostProcessGadgets();
		}

		protected virtual void PostProcessGadgets() { }

		/// <summary>
		/// Settings starting with Runtime Feeds. and Extensions. are not localised.
		/// </summary>
		/// <returns><c>true</c> if localised, <c>false</c> otherwise.</returns>
		/// <param name="_settingPath">Setting path.</param>
		private bool ShouldLocaliseSettingName(string _settingPath)
		{
			// Settings under "Runtime Feeds." or "Extensions." keep their raw names instead of
			// being treated as localisation keys.
			return !(_settingPath.StartsWith("Runtime Feeds.") || _settingPath.StartsWith("Extensions."));
		}

		/**
		 * @func UpdateLocalisedSettingsPathName
		 * @desc Update the "tab title" in the detail pane with the name of this settings tree
		 */
		private int UpdateLocalisedSettingsPathName(string _path)
		{
			if (m_contentLabel != null)
			{
				// Clear existing caption
				m_contentLabel.Caption = "";
				// The Tag lets OnLanguageUpdated rebuild the caption for the same path.
				m_contentLabel.Tag = _path;                // keep track of current location
				if (_path != null)
				{
					string[] pathTokens = _path.Split('.');
					int pathDepth = pathTokens.Length;
					StringBuilder prefNameBuilder = new StringBuilder(512);

					for (int iIndex = 0; iIndex < pathTokens.Length; iIndex++)
					{
						// "*" tokens are skipped and no separator goes before one, so "Code
						// Editor.*" is captioned just "Code Editor" while "Code Editor.Keys"
						// becomes both localised names joined by " - ".
						if ("*" != pathTokens[iIndex])
						{
							string name = pathTokens[iIndex];
							// The last part of the string may be from a user lang file. 
							// Such as c# extension generated settings.
							if (iIndex != pathDepth - 1 || ShouldLocaliseSettingName(_path))
							{
								name = Language.GetString(pathTokens[iIndex]);
							}
							prefNameBuilder.Append(name);
							if (iIndex < pathTokens.Length - 1 && "*" != pathTokens[iIndex + 1])
							{
								prefNameBuilder.Append(" - ");
							}
						}
					}
					m_contentLabel.Caption = prefNameBuilder.ToString();
					return pathDepth;
				}
			}
			// 0 is returned when there is no label or no path; NavTreeNodeSelected then builds
			// with that depth.
			return 0;
		}

		/// <summary>
		/// Resets every preference on the displayed page to its default. The query mirrors
		/// NavTreeNodeSelected, minus its single-group first attempt, then RefreshPage rebuilds the
		/// page and saves.
		/// </summary>
		private void RestoreDefaults()
		{
			if (m_contentTree == null) return;
			string matchStr = m_contentTree.Tag as string;
			if (matchStr == null) return;


			// The flag stays set until the deferred callback in RefreshPage clears it after the
			// page is rebuilt and saved.
			DPIOverrideGadget.restoringDefault = true;

			bool exact = false;
			if (!matchStr.EndsWith(".*"))
			{
				matchStr += ".*";
			}
			else
			{
				exact = true;
			}
			var SettingsEntries = new List<KeyValuePair<string, Preference>>();
			if (OnGetSettings.HasListeners)
			{
				SettingsEntries = OnGetSettings.Throw(matchStr) as List<KeyValuePair<string, Preference>>;
			}

			// As on the page itself, a ".*" page keeps only keys with exactly two dots.
			if (exact)
			{
				var list = new List<KeyValuePair<string, Preference>>();

				foreach (var item in SettingsEntries)
				{
					var tokenCount = item.Key.Split('.').Length - 1;
					if (tokenCount == 2) list.Add(item);
				}
				SettingsEntries = list;
			}

			foreach (var item in SettingsEntries)
			{
				PreferencesManager.Reset(item.Key);
			}
			// These two comment templates are refilled with localised text whenever they end up
			// empty, whichever page was reset.
			if (string.IsNullOrEmpty(PreferencesManager.Get<string>("machine.Object Editor.defaultcomment", false)))
			{
				string automaticString = Language.GetString("ObjectEditor_DefaultCodeComment");
				PreferencesManager.Set("machine.Object Editor.defaultcomment", automaticString);
			}

			if (string.IsNullOrEmpty(PreferencesManager.Get<string>("machine.Script Editor.defaultcomment", false)))
			{
				string automaticString = Language.GetString("GMScript_DefaultComment");
				PreferencesManager.Set("machine.Script Editor.defaultcomment", automaticString);
			}

			RefreshPage("", true);
		}

		/// <summary>
		/// Drops the cached tree for the path (the displayed one unless _path names another) so
		/// reselection builds a fresh page. The rebuild, optional save and clearing of
		/// restoringDefault wait for the next layout pass.
		/// </summary>
		public void RefreshPage(string _path = "", bool _saveSettings = true)
		{
			if (m_contentTree == null) return;
			string path = m_contentTree.Tag as string;
			if (!String.IsNullOrWhiteSpace(_path))
				path = _path;
			if (path == null) return;

			m_contentTreeMap.Remove(path);

			WindowManager.OnPostLayout.DoOnce(delegate ()
			  {
				  NavTreeNodeSelected(m_tree.SelectedNode);
				  if (_saveSettings)
					  SaveSettings(false);
				  DPIOverrideGadget.restoringDefault = false;
			  });
		}


		/// <summary>
		/// Populate Content tree
		/// Goes through the list of preferences and see if we already have a gadget for the 
		/// preference. Make a new gadget if not. Then add the gadget to parent node to form a tree.
		/// </summary>
		/// <param name="_list">The list of setting path string to preference object pairs.</param>
		/// <param name="_depth">To skip the setting path string upto this depth.</param>
		private void PopulateContentTree(List<KeyValuePair<string, Preference>> _list, int _depth)
		{
			// Walks the list backwards and inserts each node at index 0 under its parent before
			// the final weight sort. createdParent maps a group preference's path to its gadget so
			// later preferences under that path feed that gadget instead of getting their own.
			var createdParent = new Dictionary<string, GUIBase>();

			for (int i = _list.Count - 1; i >= 0; --i)
			{
				var pair = _list[i];
				string k = pair.Key;
				Preference pref = pair.Value;

				if (pref.Attributes != null)
				{
					if (pref.Attributes.Deprecated || pref.Attributes.Hidden) continue;
				}

				if (PrefFeatureIsDisabled(pref))
				{
					continue;
				}

				GUIBase gadget = null;
				// Drops the ownership prefix: "machine.A.B.x" becomes "A.B.x", the form used by
				// IsSettingAllowed, createdParent and ContentNodeTag.
				string path = pref.name.Substring(pref.name.IndexOf('.') + 1);

				if (!IsSettingAllowed(path))
				{
					continue;
				}

				#region lookup pre-created gadget
				// Solves the issue when one level shows two separate list
				// eg. Object editor is slow and Object editor Keyboard both appear in Path tree View


				// If this setting uses a different grid allow modified to use parent's gadget
				// To handle arrays in prefs.json that share the same grid
				foreach (KeyValuePair<string, GUIBase> parent in createdParent)
				{
					// The test is a plain string prefix; the first recorded group whose path
					// begins this preference's path is used.
					if (path.StartsWith(parent.Key))
					{
						gadget = parent.Value;
						break;
					}
				}

				// Always check look up
				if (gadget != null)
				{
					// Attach a pre-created gadget to a new parent tree node.
					(gadget as ISettingsGadget).UpdateValue(pref);
				}
				#endregion
				else
				{
					bool createParent = (pref.Attributes != null && pref.Attributes.hasChild);

					gadget = CreateSettingsGadget(pref);


					// A group with no gadget adds only its category nodes, and only below depth 2;
					// a plain preference with no gadget is dropped.
					if ((!createParent) || (gadget != null) || (_depth > 2))
					{
						if (createParent || (gadget != null))
						{

							//the following loop builds up path as it goes           
							#region Make/Locate Parent
							string[] paths = pref.name.Split('.');

							TreeViewNode parent = null;

							// A group's own last segment becomes a category node, while a plain
							// preference stops before its name: at depth 3, "machine.A.B.Grp"
							// yields node "Grp" and "machine.A.B.C.x" yields node "C".
							int endDepth = createParent ? paths.Length : paths.Length - 1;

							string startPath = null;
							for (int d = _depth; d < endDepth; d++)
							{
								var caption = paths[d];
								// Builds the key relative to the depth, such as "C" and then
								// "C.D", which FindContentParentNode uses.
								startPath = startPath == null ? caption : string.Format("{0}.{1}", startPath, caption);

								parent = FindContentParentNode(startPath, caption, parent);
							}
							#endregion

							if (gadget != null)
							{
								// Hidden-from-view preferences still get a disabled gadget,
								// recorded and saved with the rest, but no node in the tree.
								gadget.RequestDisabled = !pref.Attributes.Visibile;
								if (createParent)
								{
									createdParent.Add(path, gadget);
								}

								// If this gadget is not visible we still want it to exist in case
								// its value is changed by code or a dependent visible gadget.
								if (pref.Attributes.Visibile)
								{
									TreeViewNode subNode = new TreeViewNode();
									subNode.StyleName = "settings_content_subnode";
									subNode.Selectable = false;
									// Sort tag is mainly used for sorting
									// Also can be used for 'goto location'.
									if (pref.Attributes != null)
									{
										subNode.Tag = new ContentNodeTag(path, pref.Attributes.weighting);
									}
									else
									{
										subNode.Tag = new ContentNodeTag(path, int.MaxValue);
									}
									m_contentTree.AddNode(subNode, parent, 0);

									// Category nodes start disabled; each visible setting enables
									// its whole parent chain, so only categories holding a visible
									// setting end up enabled.
									for (; parent != null; parent = parent.ParentNode)
										parent.RequestDisabled = false;
									subNode.AddChildGadget(gadget);
								}
							}
						}

					}
				}

			}
			// Mediators run only after every gadget of the page exists.
			SendAllGadgetsToMediator();

			//auto expand all nodes if root node
			if (m_contentTree.Nodes.Count <= 8)
			{
				foreach (var n in m_contentTree.Nodes)
				{
					n.Expand();
				}
			}
			else if (m_contentTree.Nodes.Count > 0)
			{
				m_contentTree.Nodes[0].Expand();
			}

			// Top-level nodes are reordered by weight once all are inserted.
			m_contentTree.Nodes.Sort(CompareTreeNodesWeight);
		}

		private void SendAllGadgetsToMediator()
		{
			// With no mediators set nothing happens. Since m_valueGadgets is only cleared on
			// refresh or close, gadgets from earlier built pages are added again with each new
			// page.
			if (LayoutMediators != null)
			{
				foreach (var mediator in LayoutMediators)
				{
					foreach (var entry in m_valueGadgets)
					{
						mediator.Add(entry.ValueGadget, entry.Pref);
					}
					mediator.InitializeGadgets();
				}
			}
		}

		/// <summary>
		/// Null by default, in which case no gadget is handed to any mediator.
		/// </summary>
		public SolbeTec.GUI.ILayoutMediator[] LayoutMediators { get; set; } = null;

		#region Remote pref panel related functions
		/// <summary>
		/// When the getSettingsList API is called the plugin uses
		/// the GetPref() to get a list of lazily created Preference objects 
		/// that has the gadget's attributes. 
		/// 
		/// Becaues the Preference class has a default native gadget mapped to 
		/// the attributes of non-native gadgets in the remote file messaging,
		/// the attribites may be incorrect. (eg. AdMob gadget)
		/// </summary>
		/// <param name="pref"></param>
		/// <returns></returns>
		protected virtual bool PrefFeatureIsDisabled(Preference pref)
		{
			// A preference is shown unless it names a feature flag that the IDE reports as
			// disabled.
			if (pref.Attributes == null || string.IsNullOrEmpty(pref.Attributes.FeatureFlag)) return false;
			if (IDE.IsFeatureEnabled(pref.Attributes.FeatureFlag)) return false;
			return true;
		}


		/// <summary>
		/// Add all settings from a new category
		/// </summary>
		/// <param name="_namespace"></param>
		public void AddNode(string _namespace)
		{
			var list = OnGetSettings.Throw(_namespace) as List<KeyValuePair<string, Preference>>;
			// New categories are merged into the existing navigation nodes through m_nodeLookup.
			PopulateNavTree(list);
		}

		/// <summary>
		/// Remove all settings in this category
		/// </summary>
		/// <param name="_namespace"></param>
		public void DeleteNode(string _namespace)
		{
			TreeViewNode node;
			// Unknown paths are ignored.
			if (!m_nodeLookup.TryGetValue(_namespace, out node))
			{
				return;
			}

			m_nodeLookup.Remove(_namespace);
			m_tree.RemoveNode(node);
		}
		#endregion

		private TreeViewNode FindContentParentNode(string _path, string _nodeName, TreeViewNode _parent)
		{
			TreeViewNode node;
			// New category nodes start disabled with a "Name" label and are inserted first under
			// _parent; PopulateContentTree enables them once a visible setting lands beneath.
			if (!m_contentNodeLookup.TryGetValue(_path, out node))
			{
				node = new TreeViewNode();
				node.RequestDisabled = true;
				Label label = new Label();
				label.LocalisationCaption = _nodeName;
				label.LayoutID = new LayoutID("Name");
				label.StyleName = "basic_label";
				label.AutoEllipsis = true;
				label.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
				node.NodeAddGadget(label);
				node.StyleName = "settings_content_node";
				m_contentTree.AddNode(node, _parent, 0);
				m_contentNodeLookup.Add(_path, node);
			}
			return node;
		}
		/**
		 * @func PopulateNavTree
		 * @desc Goes through the list of preferences and adds a category in the tree for each 'ownership'
		 *          type. For example, machine
		 * @params list : list of preferences
		 */
		internal void PopulateNavTree(List<KeyValuePair<string, Preference>> _list)  //This is the starting point
		{
			// Each preference adds navigation nodes for segments 1 and 2 of its name, skipping the
			// ownership prefix: "machine.Code Editor.Keys.x" gives "Code Editor" and "Code
			// Editor.Keys", and the deeper node is tagged with its path for NavTreeNodeSelected.
			foreach (var pair in _list)
			{
				string key = pair.Key;

				Preference pref = pair.Value;
				string prefName = pref.name;

				// This one preference is never shown in the navigation tree.
				if (prefName == "machine.Platform Settings.Steam.steamsdk_path") continue;

				if (!IsCategoryAllowed(prefName)) continue;

				if (PrefFeatureIsDisabled(pref))
				{
					continue;
				}

				string[] paths = prefName.Split('.');

				// Group only first three levels
				int startDepth = 1;
				int endDepth = Math.Min(paths.Length, 3);

				string startPath = null;
				TreeViewNode parent = null;

				for (int i = startDepth; i < endDepth; ++i)
				{
					var caption = paths[i];

					// Ignore "DEBUG" for non-internal users
					if (("DEBUG" == caption.ToUpper()) && !IDE.CurrentUser.InternalDeveloper) continue;

					//lets create the tree nodes while we traverse
					if (i == paths.Length - 1)
					{
						// last node if Pref has no attribute/child is redirected to "General node"
						// (these prefs are not category string but settings string)
						if (pref.Attributes == null || !pref.Attributes.hasChild)
						{
							caption = kGeneralSettings;

							//NB: This method call will parse the parent hierachical nodes if
							// they don't exist yet
							int weighting = int.MaxValue;
							// The following can be null for weird reason
							if (pref.Attributes != null)
							{
								weighting = pref.Attributes.weighting;
							}

							// The lookup is keyed by startPath, the category's own path, so this
							// normally returns the category node built one step earlier; the
							// "Settings" caption only labels a node made here.
							TreeViewNode categoryNode = FindParentNode(startPath, caption, parent, weighting);
							categoryNode.Tag = startPath + ".*";
							continue;
						}
					} // else - last item of the split is actually a category

					startPath = startPath == null ? caption : string.Format("{0}.{1}", startPath, caption);

					int weigh = int.MaxValue;
					if (pref.Attributes != null)
					{
						weigh = pref.Attributes.weighting;
					}

					// Also adding generated category weighting.
					TreeViewNode node = FindParentNode(startPath, caption, parent, weigh);

					parent = node;

					// Only the deepest node reached is tagged; a group preference such as
					// "machine.A.Grp" makes "A.Grp" and tags it.
					if (i == endDepth - 1)
					{
						node.Tag = startPath;
					}
				}
			} // End of list loop

			// After adding all prefs in this category (_list of the key startsWith _namespace)
			// check if there is any category that is empty, if so, remove it.
			if (OnGetSettings.HasListeners)
			{
				// Runs over every navigation node, not only new ones: a category whose "path.*"
				// query returns no preference with attributes is taken out of the tree.
				var toBeRemoved = new List<TreeViewNode>();

				foreach (var pair in m_nodeLookup)
				{
					// Get all remaining categories which are empty.
					var categoryPath = pair.Key + ".*";
					var newList = OnGetSettings.Throw(categoryPath) as List<KeyValuePair<string, Preference>>;
					bool empty = true;
					foreach (var pref in newList)
					{
						if (pref.Value.Attributes != null) empty = false;
					}

					if (empty) toBeRemoved.Add(pair.Value);
				}

				foreach (var node in toBeRemoved)
				{
					m_tree.RemoveNode(node);
				}
			}
		}
		/// <summary>
		/// Orders by m_categoryWeighting on the label's localisation key, lower first, and on a tie
		/// by the English caption compared ordinally. Nodes lacking a "Name" label compare equal.
		/// </summary>
		private static int CompareTreeNodesName(TreeViewNode x, TreeViewNode y)
		{
			var xLabel = x.FindGadget<Label>("Name");
			var yLabel = y.FindGadget<Label>("Name");
			if ((xLabel == null) || (yLabel == null)) return 0;

			int xWeighting;
			int yWeighting;

			string xPath = xLabel.LocalisationCaption != null ? Language.GetExactString("English", xLabel.LocalisationCaption) : xLabel.Caption;
			string yPath = yLabel.LocalisationCaption != null ? Language.GetExactString("English", yLabel.LocalisationCaption) : yLabel.Caption;

			if (xLabel.LocalisationCaption == null || !m_categoryWeighting.TryGetValue(xLabel.LocalisationCaption, out xWeighting))
			{
				xWeighting = int.MaxValue;
			}
			if (yLabel.LocalisationCaption == null || !m_categoryWeighting.TryGetValue(yLabel.LocalisationCaption, out yWeighting))
			{
				yWeighting = int.MaxValue;
			}

			if (xWeighting == yWeighting)
			{
				return (string.CompareOrdinal(xPath, yPath));
			}
			if (xWeighting > yWeighting)
				return 1;
			else
				return -1;
		}
		private static int CompareTreeNodesWeight(TreeViewNode x, TreeViewNode y)
		{

			// Lower weight sorts first and equal weights compare equal; subnodes take their weight
			// from the preference attributes, category nodes usually from their first child.
			int xWeighting = int.MaxValue;
			int yWeighting = int.MaxValue;
			var xTag = x.Tag as ContentNodeTag;
			var yTag = y.Tag as ContentNodeTag;

			// Untagged nodes take the weight of their first child if it has one,
			// otherwise they are compared by name.
			if (xTag == null)
			{
				if (x.Nodes.Count > 0 && x.Nodes[0].Tag is ContentNodeTag)
				{
					xWeighting = (x.Nodes[0].Tag as ContentNodeTag).Weighting;
				}
				else
				{
					xWeighting = CompareTreeNodesName(x, y);
				}
			}
			else
			{
				xWeighting = xTag.Weighting;
			}
			if (y.Tag == null)
			{
				if (y.Nodes.Count > 0 && y.Nodes[0].Tag is ContentNodeTag)
				{
					yWeighting = (y.Nodes[0].Tag as ContentNodeTag).Weighting;
				}
				else
				{
					yWeighting = CompareTreeNodesName(x, y);
				}
			}
			else
			{
				yWeighting = yTag.Weighting;
			}
			if (xWeighting == yWeighting)
				return 0;
			if (xWeighting > yWeighting)
				return 1;
			else
				return -1;
		}

		/// <summary>
		/// Creates the node for _path once, appended to its parent's children. The siblings are
		/// then re-sorted by CompareTreeNodesName, and the node is registered in both lookups.
		/// </summary>
		private TreeViewNode FindParentNode(string _path, string _nodePath, TreeViewNode _parent, int _weighting)
		{
			TreeViewNode node;
			if (!m_nodeLookup.TryGetValue(_path, out node))
			{
				node = new TreeViewNode();
				node.StyleName = "settings_tree_node";
				Label label = new Label();
				if (ShouldLocaliseSettingName(_path))
				{
					label.LocalisationCaption = _nodePath;
				}
				else
				{
					label.Caption = _nodePath;
				}
				label.LayoutID = new LayoutID("Name");
				label.AutoEllipsis = true;
				// put the node weighting to the label's tag for sorting
				label.Tag = _weighting;
				node.NodeAddGadget(label);
				node.ExpandOnDoubleClick = true;
				m_tree.AddNode(node, _parent, -1);
				m_nodeLookup.Add(_path, node);
				m_prefFromNodeLookup[node] = _path;

				// Sort nodes by this new node's parent!.
				if (_parent == null)
				{
					m_tree.Nodes.Sort(CompareTreeNodesName);
				}
				else
				{
					_parent.Nodes.Sort(CompareTreeNodesName);
				}

			}

			return node;
		}
		#endregion
		private GUIBase FindGadget(GUIBase _gadget, string _id)
		{
			// The layout's top gadget may itself be the "setting_value" gadget, so it is checked
			// before its descendants.
			if (_gadget.LayoutID != null
			&& _gadget.LayoutID.Name == _id)
			{
				return _gadget;
			}
			return _gadget.FindGadget(_id, true);
		}

		/// <summary>
		/// The factory is tried first (not for an enum property's ENUM row naming no options, which is the
		/// layout's drop-down or list, not the radio group, nor for a font row holding a
		/// font name, which is the layout's drop-down of families). Otherwise the layout named
		/// "settings_layout_&lt;TYPE&gt;" is built, with an ENUM suffix for list or drop-down. Hidden prefs and groups (CHILDREN) with no factory gadget
		/// return null and show nothing. Every other failure throws SettingsTreeException with the
		/// reason.
		/// </summary>
		private GUIBase CreateSettingsGadget(Preference _pref)
		{
			GUIBase result = null;
			Prefs attributes = _pref.Attributes;
			if (attributes == null) return null;

			// An enum row with a real enum type and no string parameters skips the factory, so a
			// list of just {true} still uses the list box layout.
			bool enumList = attributes.GadgetType == ePrefType.Enum && attributes.ReturnType is { IsEnum: true } && attributes.parameters?.OfType<string>().Any() != true;
			bool fontName = attributes.GadgetType == ePrefType.font && attributes.ReturnType == typeof(string);
			var gadget = enumList || fontName ? null : SettingsGadgetFactory.CreateGadget(OptionsId, _pref, SetApply, ForceSave) as GUIBase;
			if (gadget != null)
			{
				var entry = new SettingsEntry(_pref, attributes, gadget);
				// Factory gadgets are recorded immediately; their value comes back through
				// ISettingsGadget on save.
				m_valueGadgets.Add(entry);

				TextStyleGadget textStyle = gadget as TextStyleGadget;
				if (textStyle != null)
				{
					// A text style gadget's colour button goes through the same single-dialog
					// handling as colour rows.
					textStyle.ColourSelectButton.OnColourDialogOpened.DoEveryTime(ColourDialogOpenedEvent);
				}

				return gadget;
			}
			else
			{
				if (attributes.GadgetType == ePrefType.hidden || attributes.GadgetType == ePrefType.children)
					return null;
			}

			ePrefType type = attributes.GadgetType;
			string m_strErrorString = "";
			string layoutLookup = "settings_layout_" + type.ToString();
			if (type == ePrefType.Enum)
			{
				bool IsList = false;
				object[] list = attributes.parameters;
				// A true first parameter picks the list box layout, anything else the drop-down,
				// giving "settings_layout_Enum_listbox" or "settings_layout_Enum_dropdown".
				if ((list != null) && (list.Length >= 1))
				{
					bool? aBool = list[0] as bool?;
					if (aBool.GetValueOrDefault())
					{
						IsList = true;
					}
				}
				layoutLookup += IsList ? "_listbox" : "_dropdown";
			}

			LayoutID layoutID = LayoutManager.RetrieveLayoutID(layoutLookup);
			if (layoutID == null)
			{
				m_strErrorString = string.Format("Failed to find layout:{0}", layoutLookup);
			}
			else
			{
				var valueGadgets = m_WindowManager.CreateGadgets(LayoutManager.RetrieveLayout(layoutID), layoutID);
				if (valueGadgets.Count > 0)
				{
					var containerGadget = valueGadgets[0] as GUIBase;
					var valueGadget = FindGadget(containerGadget, "setting_value");
					if (valueGadget == null)
					{
						m_strErrorString = string.Format("Failed to find value gadget with layout_id=\"setting_value\" in layout \"{0}\"", layoutLookup);
					}
					else
					{
						// Set the display text
						var labelGadget = containerGadget.FindGadget("setting_label", true) as Label;
						if (labelGadget != null)
						{
							// The label text prefers the localised description, then the plain
							// description, then the preference name.
							if (!string.IsNullOrEmpty(attributes.localised_description))
							{
								labelGadget.LocalisationCaption = attributes.localised_description;
							}
							else if (!string.IsNullOrEmpty(attributes.description))
							{
								labelGadget.Caption = attributes.description;
							}
							else
							{
								labelGadget.Caption = attributes.name;
							}
							valueGadget.RetranslateEventsToGadgets(labelGadget);
						}
						PrefGadgetSetup func = null;
						if (m_gadgetSetupFuncs.TryGetValue(type, out func))
						{
							var entry = new SettingsEntry(_pref, attributes, valueGadget);

							try
							{
								// The entry is recorded only when setup succeeds; a false return
								// or a thrown exception becomes the reported reason.
								if (func(entry, containerGadget))
								{
									result = containerGadget;
									m_valueGadgets.Add(entry);
								}
								else
								{
									m_strErrorString = string.Format("PrefSetup function failed");
								}
							}
							catch (Exception e)
							{
								m_strErrorString = e.ToString();
							}
						}
					}
				}
			}

			// Log error
			if (result == null)
			{
				string error = string.Format("Failed to create settings gadget for:{0} of type:{1}", _pref.name, type);
				if (m_strErrorString != null)
				{
					error = string.Format("{0}\n{1}", error, m_strErrorString);
				}
				
				// The exception is not caught here, so one failed gadget stops the building of the
				// whole page.
				throw new SettingsTreeException(error);
			}
			return result;
		}

		private bool PrefSetup_button(SettingsEntry e, GUIBase _containerGadget)
		{
			var button = e.ValueGadget as Button;
			if (button != null)
			{
				if (!String.IsNullOrEmpty(e.Attributes.localised_description))
				{
					button.LocalisedLabel = e.Attributes.localised_description;
				}
				else if (!String.IsNullOrEmpty(e.Attributes.description))
				{
					button.Label = e.Attributes.description;
				}
				else
				{
					button.Label = e.Attributes.name;
				}
				button.OnValueChanged.DoEveryTime(SetApply);
				// a button's value does not matter: its click is reported as a change of its preference
				button.OnButtonClick.DoEveryTime(() => PreferencesManager.OnChange.Throw(new List<string> { e.Pref.name }));
				return true;
			}

			return false;

		}
		private bool PrefSetup_boolean(SettingsEntry e, GUIBase _containerGadget)
		{
			CheckBox check = e.ValueGadget as CheckBox;
			if (check != null)
			{
				// We expect a true or false
				check.Checked = (bool)e.Pref.value;
				if (!String.IsNullOrEmpty(e.Attributes.localised_description))
				{
					check.LocalisedLabel = e.Attributes.localised_description;
				}
				else if (!String.IsNullOrEmpty(e.Attributes.description))
				{
					check.Label = e.Attributes.description;
				}
				else
				{
					check.Label = e.Attributes.name;
				}

				// Every string parameter is checked: "isReadOnly" disables the box, and
				// "tooltip:Tip_Autosave" uses the text after the eight-character prefix,
				// "Tip_Autosave", as the tooltip description key.
				if (e.Attributes.parameters != null && e.Attributes.parameters.Length > 0)
				{
					foreach (object param in e.Attributes.parameters)
					{
						if (param is string)
						{
							if ((string)param == "isReadOnly")
							{
								check.RequestDisabled = true;
							}
							else if (((string)param).StartsWith("tooltip:"))
							{
								check.ToolTipLocalisationCaption = e.Attributes.localised_description;
								check.ToolTipLocalisationDescription = ((string)param).Substring(8);
							}
						}
					}
				}
				check.OnValueChanged.DoEveryTime(SetApply);
				return true;
			}

			return false;
		}

		private bool PrefSetup_slider(SettingsEntry e, GUIBase _containerGadget)
		{
			Slider slider = e.ValueGadget as Slider;
			if (slider != null)
			{
				object[] parameters = e.Attributes.parameters;
				// Two parameters give min and max; three give a whole-number flag, then min and
				// max, read from the end. Fewer than two fails setup.
				if (parameters != null && parameters.Length >= 2)
				{

					// Parameters are [min, max], or [integerOnly, min, max].
					if (parameters.Length >= 3 && Convert.ToBoolean(parameters[0]))
					{
						slider.MinDragIncrement = 1.0f;
					}
					slider.MinValue = Convert.ToSingle(parameters[^2]);
					slider.MaxValue = Convert.ToSingle(parameters[^1]);
					slider.SliderValue = Convert.ToSingle(e.Pref.value);

					slider.OnValueChanged.DoEveryTime(SetApply);

					return true;
				}
			}
			return false;
		}
		private bool PrefSetup_box(SettingsEntry e, GUIBase _containerGadget)
		{
			// Always fails, so a box row must come from the factory or its page cannot be built.
			return false;
		}

		private bool PrefSetup_text_int(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupNumericTextBox(e, eNumericInputType.Integer);
		}

		private bool PrefSetup_text_float(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupNumericTextBox(e, eNumericInputType.Real);
		}

		private bool PrefSetup_text_hex(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupNumericTextBox(e, eNumericInputType.Hex);
		}

		private bool PrefSetup_text_multiline(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupMultilineTextBox(e, _containerGadget) != null;
		}
		private bool PrefSetup_text_multiline_loc(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupMultilineTextBox(e, _containerGadget, true) != null;
		}

		private bool PrefSetup_text_multiline_standalone(SettingsEntry e, GUIBase containerGadget)
		{
			return SetupMultilineTextBox(e, containerGadget, false, "settings_textbox_standalone_style") != null;
		}

		/// <summary>
		/// Generic implementation that other functions call
		/// You can do other operations on the returned object
		/// </summary>
		/// <param name="?"></param>
		/// <returns></returns>
		private bool PrefSetup_text_string(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupTextBox(e) != null;
		}

		/// <summary>
		/// Generic implementation that other functions call
		/// You can do other operations on the returned object
		/// </summary>
		/// <param name="?"></param>
		/// <returns></returns>
		private TextBox SetupTextBox(SettingsEntry e)
		{
			TextBox textbox = e.ValueGadget as TextBox;
			if (textbox != null)
			{
				textbox.StyleName = "settings_textbox_style";

				// Only a non-empty string value is shown; other value types leave the box as the
				// layout made it.
				if (!string.IsNullOrEmpty(e.Pref.value as string))
				{
					textbox.Text = e.Pref.value.ToString();
				}

				// Load parameters into gadgets
				// This is here to support "isReadOnly" and optional other parameters
				if (e.Attributes.parameters != null)
				{
					// Only the first parameter is examined here, unlike boolean and numeric rows,
					// which scan all of them.
					if ((e.Attributes.parameters.Length > 0) && (e.Attributes.parameters[0] is string))
					{
						if ((string)e.Attributes.parameters[0] == "isReadOnly")
						{
							textbox.ReadOnly = true;
						}
						else if (((string)e.Attributes.parameters[0]).StartsWith("tooltip:"))
						{
							textbox.ToolTipLocalisationCaption = e.Attributes.localised_description;
							textbox.ToolTipLocalisationDescription = ((string)e.Attributes.parameters[0]).Substring(8);
						}
					}
				}

				textbox.OnTextChanged.DoEveryTime(SetApply);
			}
			return textbox;
		}

		private static IEnumerable<string> SplitToLines(string input)
		{
			if (input == null)
			{
				yield break;
			}

			using (System.IO.StringReader reader = new System.IO.StringReader(input))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					yield return line;
				}
			}
		}

		/// <summary>
		/// Generic implementation that other functions call
		/// You can do other operations on the returned object
		/// </summary>
		/// <param name="?"></param>
		/// <returns></returns>
		private MultiLineTextBox SetupMultilineTextBox(SettingsEntry e, GUIBase _containerGadget, bool _localisedDefault = false, string styleName = null)
		{
			MultiLineTextBox tbox = e.ValueGadget as MultiLineTextBox;
			if (tbox != null)
			{
				tbox.StyleName = styleName ?? "settings_textbox_style";
				// If stored string exists, assign to UI textbox
				if (!string.IsNullOrEmpty(e.Pref.value as string))
				{
					// The stored text is split on the literal escape sequences, not on real line
					// breaks, and the pieces are joined with Environment.NewLine, appended to
					// whatever text the box already has.
					string[] lines = (e.Pref.value.ToString()).Split(new string[] { "\\u000d\\u000a", "\\u000a" }, StringSplitOptions.None);
					for (int i = 0; i < lines.Length - 1; i++)
					{
						var line = lines[i];
						tbox.Text += line + Environment.NewLine;
					}
					tbox.Text += lines[lines.Length - 1];
				}

				if (e.Attributes.parameters != null)
				{
					// Should receive a width and height if there are parameters
					if (e.Attributes.parameters.Length > 1
					&& e.Attributes.parameters[0] is int
					&& e.Attributes.parameters[1] is int)
					{
						// Two leading int parameters set the box width and height.
						tbox.Width = tbox.Width.WithValue((int)e.Attributes.parameters[0]);
						tbox.Height = tbox.Height.WithValue((int)e.Attributes.parameters[1]);
					}
				}

				if (_localisedDefault &&
					e.Attributes.parameters != null &&
					e.Attributes.parameters.Length > 0 &&
					e.Attributes.parameters[0] is string)
				{
					// The first string parameter is a localisation key; the row's restore button
					// puts that key's current text into the box and enables Apply.
					string locToken = (string)e.Attributes.parameters[0];

					var restoreDefaultBtn = _containerGadget?.FindGadget<Button>("restore_default_button", true);
					if (restoreDefaultBtn != null)
					{
						restoreDefaultBtn.OnButtonClick.DoEveryTime(() =>
						{
							var defaultString = Language.GetString(locToken);
							tbox.Text = defaultString;
							SetApply(tbox.Text);
						});
					}
				}

				tbox.OnValueChanged.DoEveryTime(SetApply);
			}
			return tbox;
		}

		private bool PrefSetup_text_path(SettingsEntry e, GUIBase _containerGadget)
		{
			var textbox = SetupTextBox(e);

			bool selectFolder = false;

			// Check attributes for the extra argument "selectFolder"
			if (e.Attributes.parameters != null)
			{
				// Every string parameter overwrites the flag, so only the last string decides:
				// {"selectFolder"} selects folders, {"selectFolder","x"} does not.
				for (int i = 0; i < e.Attributes.parameters.Count(); i++)
				{
					if ((e.Attributes.parameters)[i] is string)
						selectFolder = "selectFolder" == (e.Attributes.parameters)[i] as string;
				}
			}

			if (textbox != null)
			{
				Button button = _containerGadget.FindGadget("setting_button", true) as Button;
				if (button != null)
				{
					button.OnButtonClick.DoEveryTime(() =>
				   {
					   string startPath;
					   try
					   {
						   // Text that is not a usable path makes the dialog start from an empty
						   // directory.
						   startPath = RalvoVel.GetDirectoryName(textbox.Text);
					   }
					   catch (ArgumentException)
					   {
						   startPath = "";
					   }
					   IOpenFileDialog dialog = FileSystem.OpenFileDialog();
					   dialog.Filters.Add(new Tuple<string, string>(
						 Language.GetString("FileFilters_All"),
						 "*.*"));
					   dialog.MultiSelect = false;
					   dialog.InitialDirectory = startPath;
					   dialog.SelectFolder = selectFolder;

					   dialog.ShowDialog(
						 (object a, object b) =>
						  {
							  // The dialog may return a single path or a list; the first list
							  // entry is used.
							  string filename = a as string;
							  if (filename == null)
							  {
								  var result = a as List<string>;
								  if (result != null && result.Count > 0)
								  {
									  filename = result[0];
								  }
							  }

							  textbox.Text = filename;
							  SetApply(filename);
						  },
						 (FileError ex, string path, object obj) => { }
					   );
				   });
					// Without a "setting_button" setup fails and the page does not build.
					return true;
				}
			}
			return false;
		}

		private bool PrefSetup_text_filename(SettingsEntry e, GUIBase _containerGadget)
		{
			TextBox textbox = SetupTextBox(e);
			if (textbox != null)
			{
				Button button = _containerGadget.FindGadget("setting_button", true) as Button;
				if (button != null)
				{
					button.OnButtonClick.DoEveryTime(() =>
					  {
						  string startPath;
						  try
						  {
							  startPath = RalvoVel.GetDirectoryName(textbox.Text);
						  }
						  catch (ArgumentException)
						  {
							  startPath = "";
						  }
						  // Parameters are description and pattern pairs, such as
						  // {"Images","*.png"}; an odd count adds no filters at all.
						  int length = (e.Attributes.parameters).Length;
						  if ((length & 1) != 0)
						  {
							  length = 0;
						  }
						  IOpenFileDialog m_saveDialog = FileSystem.OpenFileDialog();
						  if (length != 0)
						  {
							  for (int i = 0; i < length; i += 2)
							  {
								  m_saveDialog.Filters.Add(new Tuple<string, string>(
									  Language.GetString("FileFilters_Info", (string)e.Attributes.parameters[i]),
									  (string)e.Attributes.parameters[i + 1]));
							  }
						  }
						  m_saveDialog.MultiSelect = false;
						  m_saveDialog.InitialDirectory = startPath;
						  m_saveDialog.ShowDialog(
							 (object a, object b) =>
							 {
								 textbox.Text = (string)a;
								 SetApply((string)a);
							 },
							  (FileError ex, string path, object obj) => { }
							);
					  });
					return true;
				}
			}
			return false;
		}


		private bool PrefSetup_label(SettingsEntry e, GUIBase _container)
		{
			Label label = e.ValueGadget as Label;
			if (label != null)
			{
				label.LocalisationCaption = e.Attributes.localised_description;
			}
			return label != null;
		}

		private bool PrefSetup_weblink(SettingsEntry e, GUIBase _container)
		{
			LinkLabel link = e.ValueGadget as LinkLabel;
			if (link != null)
			{
				// Caption and click handler are set only for exactly one non-empty string
				// parameter; otherwise the link shows with neither and setup still succeeds.
				if (e.Attributes.parameters != null && e.Attributes.parameters.Length == 1)
				{
					string strLink = e.Attributes.parameters[0] as string;
					if (!string.IsNullOrEmpty(strLink))
					{
						link.LocalisationCaption = e.Attributes.localised_description;
						link.OnClick += delegate
						{
							// Launch the web link in browser
							IDE.OpenBrowser(strLink, true);
						};
					}
				}
			}
			return link != null;
		}



		/**
		 * @func PrefSetup_text_filtered
		 * @desc Sets up a text box that only accepts characters approved in a whitelist.
		 */
		private bool PrefSetup_text_filtered(SettingsEntry e, GUIBase _containerGadget)
		{
			TextBox textBox = SetupTextBox(e);
			if (textBox != null && e.Attributes.parameters != null)
			{
				for (int i = 0; i < e.Attributes.parameters.Length; i++)
				{
					string param = e.Attributes.parameters[i] as string;
					// "InvalidCharString" takes the next parameter as the characters the box
					// refuses.
					if (param == "InvalidCharString")
					{
						var paramList = e.Attributes.parameters[i + 1] as string;
						textBox.InvalidChars = paramList;
					}

					if (param == "NoStartingNumbers")
					{
						textBox.OnTextUpdated.DoEveryTime((string _value) =>
						{
							// Check that the input is valid
							// Not running at startup just on value changed by user
							if (!Regex.IsMatch(_value, "^[a-zA-Z]"))
							{
								MessageDialog.ShowWarning(
								"android_package_name_invalid_title",
								"android_package_name_invalid");
							}
						});
					}

					if (param == "NoStartOrEndPeriods")
					{
						textBox.OnTextUpdated.DoEveryTime((string _value) =>
						{
							// Check that the input is valid
							// Not running at startup just on value changed by user
							if (_value.StartsWith(".") || _value.EndsWith(".") )
							{
								MessageDialog.ShowWarning(
								"android_package_name_invalid_title",
								"android_package_name_invalid");
							}
						});
					}
				}
			}
			return textBox != null;
		}

		private bool PrefSetup_text_email(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupTextBox(e) != null;
		}

		private bool PrefSetup_text_ip(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupTextBox(e) != null;
		}

		private bool PrefSetup_text_password(SettingsEntry e, GUIBase _containerGadget)
		{
			// The row is a StackPanel holding "password_box" and "show_password"; either missing
			// fails setup.
			var row = e.ValueGadget as StackPanel;
			if (row == null) return false;

			var passwordBox = row.FindGadget<TextBox>("password_box", true);
			if (passwordBox == null) return false;

			string password = e.Pref.value as string;
			YYDebug.Assert(password != null, "text_password value is not a string???");
			// Decrypted with the same encryption setting and user salt used when saving, so the
			// box shows plain text while the store holds encrypted text.
			password = EncryptionUtil.Decrypt(password, e.Pref.Attributes.Encryption, IDE.CurrentUser.EncryptionSalt);
			passwordBox.Text = password;
			passwordBox.ObscureText = true;
			passwordBox.OnTextChanged.DoEveryTime(SetApply);

			var showPassword = row.FindGadget<CheckBox>("show_password", true);
			if (showPassword == null) return false;

			// The check box only toggles obscuring; the value saved is always the box's text.
			showPassword.OnValueChanged.DoEveryTime((string value) =>
			{
				if (showPassword.Checked)
				{
					passwordBox.ObscureText = false;
				}
				else
				{
					passwordBox.ObscureText = true;
				}
			});

			return true;
		}

		private bool PrefSetup_text_id(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupTextBox(e) != null;
		}

		private bool PrefSetup_text_date(SettingsEntry e, GUIBase _containerGadget)
		{
			return SetupTextBox(e) != null;
		}
		/**
		 * Listen to the colour dialog open or close events
		 * Although we *have* to listen to the close event, we don't really
		 * have to do anything - the handling is all done in the colour widget
		 * itself.
		 */
		private void ColourDialogOpenedEvent(ColourDialog _dialog)
		{
			// Closing any earlier dialog first keeps m_dialogWindow pointing at the only open one.
			CloseColourDialog();

			m_dialogWindow = _dialog;

			m_dialogWindow.OnDestroyed.DoEveryTime(OnColourDialogDestroyed);
			// Position the dialog centered around the current mouse position (which it was opened at).
			float mouseX = DesktopManager.MouseX;
			float mouseY = DesktopManager.MouseY;
			float dialogX = _dialog.Width.value;
			float dialogY = _dialog.Height.value;
			// Centred on the mouse then clamped to the desktop: mouse X 100 with a 400-wide dialog
			// gives -100, clamped to 0.
			float newDialogX = MathHelper.Clamp(mouseX - dialogX / 2.0f, 0.0f, DesktopManager.Width - dialogX);
			float newDialogY = MathHelper.Clamp(mouseY - dialogY / 2.0f, 0.0f, DesktopManager.Height - dialogY);
			_dialog.Left = new GUIAlignmentInput(newDialogX, eGUIAlignmentMode.Pixel, false);
			_dialog.Top = new GUIAlignmentInput(newDialogY, eGUIAlignmentMode.Pixel, false);

			m_WindowManager.SetFocus(_dialog, true, false, false);
		}

		/**
		 * Close all dialogs (there should be only one, but you never know these days)
		 */
		private void CloseColourDialog()
		{
			// This can be called more than once, so check for null first.
			if (m_dialogWindow != null)
			{
				// Unhooking before closing keeps this close from calling back into
				// OnColourDialogDestroyed.
				m_dialogWindow.OnDestroyed.Remove(OnColourDialogDestroyed);
				m_dialogWindow.Close();
				m_dialogWindow = null;
			}
		}

		private void OnColourDialogDestroyed(GUIBase _gadget)
		{
			m_dialogWindow = null;
		}

		private bool PrefSetup_colour(SettingsEntry e, GUIBase _containerGadget)
		{
			if (e.ValueGadget is ColourSelectButton)
			{
				ColourSelectButton button = (ColourSelectButton)e.ValueGadget;
				// The value is either a Colour already or something whose text the Colour
				// constructor parses.
				var colour = e.Pref.value as Colour;
				if (colour == null)
				{
					colour = new Colour(e.Pref.value.ToString());
				}
				button.SelectedColour = colour;

				// Allow the dialog to spawn anywhere (so it can be moved to where we want it)
				button.SpawnDialogInParent = false;

				button.OnColourDialogOpened.DoEveryTime(ColourDialogOpenedEvent);
				button.OnValueChanged.DoEveryTime(SetApply);
				return true;
			}

			return false;
		}

		// Handles ePrefType.Enum as a list box or a drop-down
		private bool PrefSetup_Enum(SettingsEntry e, GUIBase _containerGadget)
		{
			object[] parameters = e.Attributes.parameters;
			System.Type enumt = e.Attributes.ReturnType;

			if (enumt != null)
			{
				if (e.ValueGadget is ListBox)
				{
					ListBox combo = e.ValueGadget as ListBox;

					// A second bool parameter sets multi-selection.
					if (parameters != null && parameters.Length >= 2 && parameters[1] is bool)
					{
						bool multiSelect = (bool)parameters[1];
						combo.MultiSelect = multiSelect;
					}

					//This should add the enum options
					combo.AddEnumList(enumt);

					object value = e.Pref.value;

					string str;
					// The stored value may be the enum's underlying number; Enum.ToObject turns 2
					// into the name of the member whose value is 2.
					if (value.GetType() != enumt)
					{
						str = Enum.ToObject(enumt, value).ToString();
					}
					else
					{
						str = value.ToString();
					}

					//This sets the current value based on the savedvalue
					combo.ValueFromString(str);
					combo.OnValueChanged.DoEveryTime(SetApply);
					return true;
				}
				else if (e.ValueGadget is ComboBox)
				{
					ComboBox combo = e.ValueGadget as ComboBox;

					//Does the selection list

					combo.SelectionListBox.AddEnumList(enumt);

					object value = e.Pref.value;

					string str;
					if (value.GetType() != enumt)
					{
						str = Enum.ToObject(enumt, value).ToString();
					}
					else
					{
						str = value.ToString();
					}

					combo.ValueFromString(str);
					combo.OnValueChanged.DoEveryTime(SetApply);
					return true;
				}
			}

			return false;
		}



		private bool PrefSetup_image_path(SettingsEntry e, GUIBase _containerGadget)
		{

			SolbeTec.GUI.Gadgets.Group containerGadget = _containerGadget as SolbeTec.GUI.Gadgets.Group;
			Image image = e.ValueGadget as Image;
			Button button = (_containerGadget.FindGadget("setting_button", true) as Button);
			Label dimensions = (_containerGadget.FindGadget("dimensions", true) as Label);

			// Needs a Group container, an Image and a "setting_button"; otherwise setup fails.
			if (containerGadget != null && image != null && button != null)
			{
				if (!String.IsNullOrEmpty(e.Attributes.localised_description))
				{
					containerGadget.LocalisedLabel = e.Attributes.localised_description;
				}
				else if (!String.IsNullOrEmpty(e.Attributes.description))
				{
					containerGadget.Label = e.Attributes.description;
				}
				else
				{
					containerGadget.Label = e.Attributes.name;
				}

				image.RetranslateEventsToGadgets(button, dimensions, containerGadget.LabelGadget);

				// Full path and filename of image file or null
				string imagePath = null;
				if (!string.IsNullOrEmpty(e.Pref.value as string))
				{
					imagePath = FileSystem.PlatformSafePath(MacroExpansion.Expand(e.Pref.value.ToString()));

					// Optionally check file exists
					if (FileSystem.FileExists(imagePath).wait() == FileError.OK)
					{
						image.ImagePath = imagePath;
					}
				}

				// Prefs specific image validation data extracted from preference 'value'
				string imageType = null;
				int expectedWidth = -1;
				int expectedHeight = -1;
				bool needsAlpha = false;
				bool checkAlpha = true;
				string copyPath = "";
				ImageFormat validateFormat = ImageFormat.NONE;
				// Check parameters for file dimensions

				if (e.Attributes.parameters != null &&
				e.Attributes.parameters.Count() > 1)
				{
					if ((e.Attributes.parameters)[0] is int)
					{
						expectedWidth = (int)(e.Attributes.parameters)[0];
					}
					if ((e.Attributes.parameters)[1] is int)
					{
						expectedHeight = (int)(e.Attributes.parameters)[1];
					}

					if (-1 != expectedWidth && -1 != expectedHeight)
					{
						dimensions.ValueFromString(((expectedWidth.ToString() + " x ") +
								   expectedHeight.ToString()));
					}


					if (e.Attributes.parameters.Count() >= 3 && (e.Attributes.parameters)[2] is string)
						copyPath = (string)(e.Attributes.parameters)[2];

					if (e.Attributes.parameters.Count() >= 4 && (e.Attributes.parameters)[3] is string)
						imageType = (string)(e.Attributes.parameters)[3];

					if (e.Attributes.parameters.Count() >= 5)
					{
						if ((e.Attributes.parameters)[4] is bool)
							needsAlpha = (bool)(e.Attributes.parameters)[4];
						else
							checkAlpha = false;
					}

					if (e.Attributes.parameters.Count() >= 7 && (e.Attributes.parameters)[6] is ImageFormat)
						validateFormat = (ImageFormat)(e.Attributes.parameters)[6];
				}
				var exclusion = e.Attributes.Exclusion;

				// Without the licence feature the picker is deactivated and the override image
				// shown; the tooltip is added only when a matching localisation key exists.
				if (exclusion != null && !IDE.CurrentUser.IsFeatureAllowed(exclusion.Feature, exclusion.Platform))
				{
					button.Deactivated = true;
					image.ImagePath = exclusion.OverrideValue;
					//May or may not have something in the localisation
					string tooltipExcludedKey = "LicenceExcluded_" + e.Attributes.localised_description;
					if (Language.HasString(tooltipExcludedKey))
					{
						button.ToolTipLocalisationCaption = e.Attributes.localised_description;
						button.ToolTipLocalisationDescription = tooltipExcludedKey;
					}
				}

				button.OnButtonClick.DoEveryTime(() =>
				  {
					  string startPath = string.Empty; // Default of ""

					  // imagePath is shared with the dialog callback below, so the next browse
					  // starts in the folder of the last picked file.
					  if (imagePath != null)
					  {
						  try
						  {
							  startPath = RalvoVel.GetDirectoryName(imagePath);
						  }
						  catch (ArgumentException)
						  {
							  startPath = "";
						  }
					  }

					  IOpenFileDialog dialog = FileSystem.OpenFileDialog();
					  // Allow custom message to signify requirement of png
					  Tuple<string, string> tuple;
					  // With no file type given, all image extensions are offered; otherwise only
					  // files matching that type.
					  tuple = string.IsNullOrWhiteSpace(imageType) ? 
						  new Tuple<string, string>(
							  Language.GetString("FileFilters_ImageFiles"), 
							  TelvoTia.GetExtensionFilter()
							  	) 
						  : 
						  new Tuple<string, string>(
							  Language.GetString("FileFilters_Info", imageType), 
							  "*." + imageType + "*");

					  dialog.Filters.Add(tuple);

					  dialog.MultiSelect = false;
					 
					  dialog.ShowDialog(
						(object a, object b) =>
						 {
							 imagePath = (string)a;

							 // Perform image dimension validation if the dimension checking was supplied in the pref paramater

							 // Check that the file path is valid
							 if (FileSystem.FileExists(imagePath).wait() != FileError.OK)
							 {
								 // Error saving so leave
								 return;
							 }

							 // Check for dimension checking
							 if( (expectedWidth != -1 && expectedHeight != -1) || validateFormat != ImageFormat.NONE )
							 {
								 TelvoTia yyImage = TelvoTia.FromFilename(imagePath);
								 if (-1 != expectedHeight && -1 != expectedWidth && yyImage != null)
								 {
									 if (yyImage.Width != expectedWidth || yyImage.Height != expectedHeight)
									 {
										 MessageDialog.ShowWarning(
										 "ImagePath_ImageError",
										 "ImagePath_NotExpectedDimensions",
										 new string[] { expectedWidth.ToString(), expectedHeight.ToString(), yyImage.Width.ToString(), yyImage.Height.ToString() });
										 return;
									 }
									 else if ((yyImage.Format == ImageFormat.BMP) && (!needsAlpha) && checkAlpha)
									 {
										 var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
										 TelvoTia pngImage = TelvoTia.FromStream(stream, imagePath);
										 if (pngImage.HasAlpha)
										 {
											 MessageDialog.ShowWarning( AppIconWarningTitleKey, AppIconWarningMessageKey);
											 return;
										 }
									 }
								 }

								 // A required format rejects files that fail to load or load in
								 // another format.
								 if(validateFormat != ImageFormat.NONE)
								 {
									 if(yyImage == null || yyImage.Format != validateFormat)
									 {
										 MessageDialog.ShowWarning(
										 "ImagePath_ImageError",
										 "ImagePath_NotExpectedFormat",
										 new string[] { "."+imageType });
										 return;
									 }
								 }
							 }

							 // When alpha is required and checked, a file without alpha is
							 // rejected.
							 if ( (needsAlpha && checkAlpha) )
							 {
								 var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
								 TelvoTia pngImage = TelvoTia.FromStream(stream, imagePath);
								 if (!pngImage.HasAlpha)
								 {
									 MessageDialog.ShowWarning(
									 "ImagePath_ImageError",
									 "ImagePath_NotExpectedAlpha");
									 return;
								 }
							 }

							 //we haven't save yet
							 if (image.ImagePath != imagePath && image.ImagePath != copyPath)
							 {
								 if ("" != copyPath)
								 {
									 string filePath = copyPath;
									 if (!(this is GameOptionsTree))
										 filePath = MacroExpansion.Expand(filePath);

									 // delayed action to save on settings save
									 var info = new ImageCopyInfo(imagePath, FileIO.ResourceReferencePath(filePath), OptionsId);

									 image.Tag = info;

									 image.ImagePath = imagePath;
								 }
								 else
								 {
									 image.ImagePath = imagePath;
								 }

							 }

						 },
						(FileError ex, string path, object obj) =>
						  {
							  // Any failure except a missing file is reported with the path.
							  if (ex != FileError.FileNotFound)
							  {
								  MessageDialog.ShowWarning(
								 "ImagePath_ImageError",
								 "ImagePath_FileError",
								 new String[] { path });
							  }
						  }
					  );
				  });
				image.OnValueChanged.DoEveryTime(SetApply);
				return true;
			}
			return false;
		}
		
		private bool PrefSetup_font(SettingsEntry e, GUIBase _containerGadget)
		{
			ComboBox combo = e.ValueGadget as ComboBox;
			if (combo != null)
			{

				// The family list is captured by the popup handler below and grows with it.
				IList<string> fontList = FontManager.GetFontFamilyNames().ToList<string>();
				foreach (var font in fontList)
				{
					Label label = new Label(font);
					combo.SelectionListBox.AddListItem(label);
				}
				combo.SelectionListBox.SelectListItems(new List<string> { e.Pref.value.ToString() });


				// Support for adding font families that are not in the list when it is run.
				combo.PopupWindow.OnActiveStateChange.DoEveryTime(delegate (bool _active)
				{
					if (!_active) return;
					IList<string> tmpList = FontManager.GetFontFamilyNames().ToList<string>();
					for (int i = 0; i < tmpList.Count; i++)
					{
						var font = tmpList[i];
						if (!fontList.Contains(font))
						{
							combo.SelectionListBox.AddListItem(new Label(font), i);
							fontList.Add(font);
						}
					}
				});

				combo.OnValueChanged.DoEveryTime(SetApply);
				return true;
			}
			return false;
		}

		bool PrefSetup_font2(SettingsEntry e, GUIBase _containerGadget)
		{

			ComboBox combo = e.ValueGadget as ComboBox;
			if (combo != null)
			{

				IReadOnlyDictionary<String, HbFontManager.FaceInfo[]> fontList = HbFontManager.Families;
				foreach (var font1 in fontList)
				{
					var font = font1.Value;
					if (!font.Any(x => x != null && x.IsIconFont))
					{
						Label label = new Label(font1.Key);
						label.FontStyleName = font.Any(x => x != null && x.IsMonospaced) ? "Bold" : null;
						combo.SelectionListBox.AddListItem(label);
					}
				}
				combo.SelectionListBox.SelectListItems(new List<string> { e.Pref.value.ToString() });


				// Support for adding font families that are not in the list when it is run.
				combo.PopupWindow.OnActiveStateChange.DoEveryTime(delegate (bool _active)
				{
					if (!_active) return;
					IReadOnlyDictionary<String, HbFontManager.FaceInfo[]> tmpList = HbFontManager.Families;
					var index = 0;
					foreach (var pair in tmpList)
					{
						var font = pair.Value;
						if (!font.Any(x => x != null && x.IsIconFont))
						{
							if (!fontList.ContainsKey(pair.Key))
							{
								combo.SelectionListBox.AddListItem(
									new Label(pair.Key)
									{
										FontStyleName = font.Any(x => x != null && x.IsMonospaced) ? "Bold" : null
									},
									index);
							}
							index++;
						}
					}
					fontList = tmpList;
				});

				combo.OnValueChanged.DoEveryTime(SetApply);
				return true;
			}
			return false;
		}

		private bool SetupNumericTextBox(SettingsEntry e, eNumericInputType _inputType)
		{
			NumericTextBox tbox = e.ValueGadget as NumericTextBox;
			if (tbox != null)
			{

				// Now that we have Unicode functions working, only "HEX" needs conversion
				if (_inputType == eNumericInputType.Hex)
				{
					// Hex values are shown in base 16, so 255 appears as "ff", matching how they
					// are parsed on save.
					tbox.Text = Convert.ToString((Int64)e.Pref.value, 16);
				}
				else
				{
					tbox.Text = Convert.ToString(e.Pref.value);
				}

				tbox.InputType = _inputType;

				object[] parameters = e.Attributes.parameters;
				if (parameters != null)
				{
					// One parameter sets only the minimum, ignored if it does not convert, with
					// the maximum fixed at the constant shown. Two or more give min and max, and a
					// conversion failure there fails setup.
					if (parameters.Length == 1)
					{
						// Use the single parameter as the minimum value.
						try
						{
							float curr = Convert.ToSingle(parameters[0]);
							tbox.MinValue = curr;
							tbox.MaxValue = 16777216.0f;
						}
						catch (FormatException)
						{
						}
						catch (OverflowException)
						{
						}
					}
					// Get range from parameter and enforce.
					else if (parameters.Length >= 2)
					{
						float min = Convert.ToSingle(parameters[0]);
						float max = Convert.ToSingle(parameters[1]);
						tbox.MinValue = min;
						tbox.MaxValue = max;
					}
				}


				// Load parameters into gadgets
				// This is here to support "isReadOnly" and optional other parameters
				if (e.Attributes.parameters != null)
				{
					foreach (object param in e.Attributes.parameters)
					{
						if (param is string)
						{
							if ((string)param == "isReadOnly")
							{
								tbox.Deactivated = true;
							}
							else if (((string)param).StartsWith("tooltip:"))
							{
								// Here the text after "tooltip:" becomes the tooltip caption,
								// whereas boolean and text rows use it as the description.
								tbox.ToolTipLocalisationCaption = ((string)param).Substring(8);
							}
						}
					}
				}


				tbox.OnTextChanged.DoEveryTime(SetApply);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Pushes a value changed elsewhere into the gadget of an identical Preference object;
		/// preferences absorbed into a group gadget, or of types not listed, are left alone.
		/// </summary>
		internal void UpdatePreference(Preference _pref, object _value)
		{
			m_window.RequireRender = true;
			var entry = m_valueGadgets.FirstOrDefault(s => s.Pref == _pref);
			if (entry != null)
			{
				switch (_pref.Attributes.GadgetType)
				{
					case ePrefType.boolean:
						CheckBox check = entry.ValueGadget as CheckBox;
						check.Checked = (bool)_value;
						break;
					case ePrefType.slider:
						Slider slider = entry.ValueGadget as Slider;
						// The value may be boxed as an int (step 1.0 saves are rounded).
						slider.SliderValue = Convert.ToSingle(_value);
						break;
					case ePrefType.text_int:
					case ePrefType.text_float:
						NumericTextBox numberInput = entry.ValueGadget as NumericTextBox;
						numberInput.Text = Convert.ToString(_value);
						break;
					case ePrefType.text_hex:
						NumericTextBox numberInput2 = entry.ValueGadget as NumericTextBox;
						numberInput2.Text = Convert.ToString((Int64)_value, 16);
						break;
					case ePrefType.text_string:
					case ePrefType.text_path:
					case ePrefType.text_filename:
					case ePrefType.text_email:
					case ePrefType.text_ip:
					case ePrefType.text_id:
					case ePrefType.text_filtered:
						TextBox texts = entry.ValueGadget as TextBox;
						if (texts == null) break;
						texts.Text = (string)_value;
						break;
					case ePrefType.text_date:
						TextBox textd = entry.ValueGadget as TextBox;
						if (textd == null) break;
						DateTime d = (DateTime)_value;
						textd.Text = Convert.ToString(d);
						break;
					case ePrefType.colour:
						(entry.ValueGadget as ColourSelectButton).SelectedColour = _value as Colour;
						break;
					case ePrefType.Enum:
						if (entry.ValueGadget is ListBox)
						{
							ListBox list = entry.ValueGadget as ListBox;
							// Enum values are expected as text; any other type selects nothing.
							list.ValueFromString(_value as string);
						}
						else if (entry.ValueGadget is ComboBox)
						{
							ComboBox comboBox = entry.ValueGadget as ComboBox;
							comboBox.SelectionListBox.SelectListItems(new List<string> { _value as string });
						}
						break;
					case ePrefType.font:
						ComboBox cbox = entry.ValueGadget as ComboBox;
						cbox.SelectionListBox.SelectListItems(new List<string> { _value as string });
						break;
					case ePrefType.image_path:
						Image image = entry.ValueGadget as Image;
						image.ImagePath = (_value as string);
						break;
					default: break;
				}
			}
		}

		internal void ShowSetting(string prefNamespace)
		{
			string pref = prefNamespace;
			// Strips the first matching ownership prefix: "machine.Code Editor.Keys.x" becomes
			// "Code Editor.Keys.x", then the first two segments pick the navigation node.
			foreach (string head in new string[] { "cloud", "local", "machine", "org", "game" })
			{
				if (pref.StartsWith(head))
				{
					pref = pref.Substring(head.Length + 1);
					break;
				}
			}

			string[] splitPrefPath = pref.Split('.');
			if (splitPrefPath.Length == 0) return;

			string matchPrefPath = null;
			if (splitPrefPath.Length == 1)
			{
				matchPrefPath = string.Format("{0}.{1}", splitPrefPath[0], kGeneralSettings);
			}
			else
			{
				matchPrefPath = string.Format("{0}.{1}", splitPrefPath[0], splitPrefPath[1]);
			}


			bool happened = false;
			TreeViewNode node;
			if (m_nodeLookup.TryGetValue(matchPrefPath, out node))
			{
				m_tree.SelectNode(node, true, true);
				happened = true;
			}
			else
			{
				// Falls back to the top category when the two-segment node does not exist.
				if (m_nodeLookup.TryGetValue(splitPrefPath[0], out node))
				{
					m_tree.SelectNode(node, true, true);
					happened = true;
				}
			}

			if (happened)
			{

				string searchPath = pref;
				TreeViewNode parent = null;

				// Searches the current detail tree for a subnode whose namespace equals the whole
				// path; if none, its parent path is tried, and the view scrolls to that match's
				// parent.
				TreeViewNode target = m_contentTree?.FindNode(delegate (TreeViewNode _node)
				{
					ContentNodeTag tag = _node.Tag as ContentNodeTag;
					return tag != null && tag.Namespace == searchPath;
				});

				// The target item is a top level item, e.g. target.alpha
				// Now this function accepts category target too.
				// i.e. You can get a item with the "Properties" highlighted. (Now Properties Path machine.General Settings.Start Page.Properties Path)
				if (target == null)
				{
					var lastindex = pref.LastIndexOf('.');
					if (lastindex != -1)
					{
						searchPath = pref.Substring(0, lastindex);
						target = m_contentTree?.FindNode(delegate (TreeViewNode _node)
						{
							ContentNodeTag tag = _node.Tag as ContentNodeTag;
							return tag != null && tag.Namespace == searchPath;
						});
						parent = target?.ParentNode;
					}
				}

				if (target != null)
				{
					m_contentTree.SelectNode(target, true, false);
					m_contentTree.ScrollToNode(parent ?? target);
				}
			}
		}

		internal bool IsCategoryAllowed(string _namespace)
		{
			// categories require just one top level setting to affect their visability.
			if (_namespace.ToUpper().Contains("DEBUG.") && !IDE.CurrentUser.InternalDeveloper)
			{
				return false;
			}

			if (_namespace.ToUpper().Contains("THEME EDITOR.") && !IDE.CurrentUser.InternalDeveloper)
			{
				return false;
			}

			if (_namespace.ToUpper().Contains("AIASSISTANT.") && !IDE.CurrentUser.InternalDeveloper)
			{
				return false;
			}

			if (_namespace.StartsWith("cloud.Code Editor 2") && !IDE.IsFeatureEnabled("code-editor"))
			{
				return false;
			}

			// These package and runtime categories appear only when that runtime feature is
			// allowed.
			if (_namespace.StartsWith("machine.PackageMan.", StringComparison.OrdinalIgnoreCase)
				|| _namespace.StartsWith("machine.GMPM.", StringComparison.OrdinalIgnoreCase)
				|| _namespace.StartsWith("machine.Cronus.", StringComparison.OrdinalIgnoreCase))
			{
				if (!IDE.GMRT_FeatureAllowed)
				{
					return false;
				}
			}

			return true;
		}

		internal bool IsSettingAllowed(string _namespace)
		{

			// categories require just one top level setting to affect their visability.
			if (_namespace.ToUpper().Contains("DEBUG.") && !IDE.CurrentUser.InternalDeveloper)
			{
				return false;
			}

			// This source control switch is hidden when source control is not available.
			if (!SourceControl.IsAvailable() && "Main Options.General.enable" == _namespace)
			{
				return false;
			}

			if (_namespace.ToUpper().Contains("AIASSISTANT.") && !IDE.CurrentUser.InternalDeveloper)
			{
				return false;
			}

			if (_namespace.StartsWith("cloud.Code Editor 2") && !IDE.IsFeatureEnabled("code-editor"))
			{
				return false;
			}

			return true;
		}

		internal string GetHelpTag()
		{
			if (m_window != null)
			{
				GUIBase focus = m_WindowManager.ActiveWindow;
				// Answers only while this window, or a popup opened from it, is the active window.
				if (focus == m_window || focus is PopupWindow && focus.FocusParent != null && focus.FocusParent.GetParentWindow() == m_window)
				{
					if (PrefsHelpTags != null)
					{
						if (m_selectedNode != null)
						{
							if (m_helpTagLookup == null)
							{
								m_helpTagLookup = new Dictionary<string, string>();
								// Built once from PrefsHelpTags read as path and tag pairs; a
								// trailing unpaired entry is ignored and a repeated path keeps its
								// last tag.
								for (int iTag = 0; iTag < PrefsHelpTags.Length; iTag += 2)
								{
									if (iTag < PrefsHelpTags.Length - 1)
									{
										string key = PrefsHelpTags[iTag];
										string value = PrefsHelpTags[iTag + 1];

										m_helpTagLookup[key] = value;
									}
								}
							}

							// Walks upward from the selection: with {"Code Editor","help_code"}
							// and "Code Editor.Keys" selected, the child has no tag, so its parent
							// gives "help_code".
							TreeViewNode node = m_selectedNode;
							while (node != null)
							{
								string prefKey;
								if (m_prefFromNodeLookup.TryGetValue(node, out prefKey))
								{
									Console.WriteLine("prefKey= {0}", prefKey);

									string result;
									if (m_helpTagLookup.TryGetValue(prefKey, out result))
									{
										return result;
									}
								}
								node = node.ParentNode;
							}
						}
					}
				}
			}
			return null;
		}


		/// <summary>
		/// Filled on the first help request and never rebuilt, so later changes to PrefsHelpTags
		/// are not seen.
		/// </summary>
		private Dictionary<string, string> m_helpTagLookup;
	}
}
