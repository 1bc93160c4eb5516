/*
 * Runs the IDE window for managing the current project's texture groups. A combo box picks a
 * group, and the window edits that group's parent, compression format, load type, directory,
 * options, autocrop, mipmaps, scaling and border. It also lists the sprites, tilesets and fonts
 * assigned to the group, previews the selected one and moves resources between groups. Initialise
 * either focuses the single open window, restores one from saved layout XML, or calls OpenWindow,
 * which builds gadgets, hooks events and selects a group. Every group switch goes through
 * CurrentTextureGroupChanged, which rebinds the window and rebuilds the parent list, resource tree
 * and manually bound gadgets. Project events queue one deferred tree rebuild, and destroying the
 * window unhooks everything and deactivates the module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using TextureHelper = SolbeTec.Utils.TextureHelper;
using Exception = System.Exception;

using SolbeTec.KeyboardShortcuts;
using CorePlugins.Attributes;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.GUI.Styles;
using SolbeTec.User.UserPrefs;
using System.Xml;
using SolbeTec.Plugins.MiscPlugins.GroupsPlugins;

namespace SolbeTec.Plugins.MiscPlugins
{
	[global::CorePlugins.Attributes.Module("Texture Groups", "Allows you to create and manage texture groups")]
	class TextureGroupPlugin : IProvideIDE, IDisposable, IShortcutContext, IATGroupPlugin, IResourceEditor
	{
		#region Fields

		/// <summary>
		/// Shared by all instances: written when the window is destroyed and used by OpenWindow as
		/// the group to reselect when no group is passed in.
		/// </summary>
		private static GMTextureGroup m_lastEditedGroup			= null;
		public string CustomOptions = "";
		/// <summary>
		/// Index to select once the group list is next refilled after a delete, or -1 when nothing
		/// is pending. DeleteCurrentTextureGroup sets it and UpdateTextureGroups(false) consumes
		/// it. The initial 0 is not -1, so the first refill in OpenWindow selects item 0 and then
		/// resets it. Example: deleting the group at index 3 stores 2, so the group before it is
		/// selected.
		/// </summary>
		private int m_selectGroupAfterDelete					= 0;

		/// <summary>
		/// Resource shown in the preview and opened by the context menu. While it is set, this
		/// class watches it for changes and deletion, and ResourceSelected undoes that when the
		/// selection moves.
		/// </summary>
		private ResourceBase m_selectedResource					= null;
		/// <summary>
		/// Owned by this class: DisposePreviewTexture disposes it before any replacement and on
		/// Dispose.
		/// </summary>
		private TextureRef m_previewTexture						= null;

		private ModulePackage m_ide								= null;

		/// <summary>
		/// Static, so at most one texture group window exists; Initialise checks it to focus an
		/// existing window instead of opening a second. Cleared in the window's OnDestroyed
		/// handler.
		/// </summary>
		private static Window m_window							= null;
		/// <summary>
		/// Created lazily by SetBookmark and shared across instances; OpenWindow only applies
		/// active bookmarks that are this object.
		/// </summary>
		private static TextureGroupBookmark m_bookmark			= null;
		private ComboBox m_comboCurrentGroup					= null;
		private Button m_btnAddNew								= null;
		private Button m_btnDelete								= null;

		private ContextMenu m_resourceMenu						= null;
		/// <summary>
		/// Category nodes; the matching *Empty nodes are placeholders shown only while a category
		/// has no resources.
		/// </summary>
		private TreeViewNode m_nodeSprites						= null;
		private TreeViewNode m_nodeTilesets						= null;
		private TreeViewNode m_nodeFonts						= null;
		private TreeViewNode m_nodeSpritesEmpty					= null;
		private TreeViewNode m_nodeTilesetsEmpty				= null;
		private TreeViewNode m_nodeFontsEmpty					= null;
		private TreeView m_treeView								= null;

		private ComboBox m_comboParent							= null;
		private ComboBox m_compressFormat						= null;
		private ComboBox m_loadType								= null;

		private TextBox m_directory								= null;
		private TextBox m_options								= null;

		private PreviewPanArea m_previewArea					= null;

		private CheckBox m_autocrop								= null;
		private CheckBox m_mipmap								= null;
		private CheckBox m_allowscale							= null;
		private NumericTextBox m_borderSize						= null;

		/// <summary>
		/// Provides the asset explorer, target platform bindings and group renaming for this
		/// editor.
		/// </summary>
		private AudioTextureGroupsHelper m_helper				= null;

		// state information
		private bool m_skipFontTex								= false;
		/// <summary>
		/// Set while a deferred tree rebuild is queued, so FlagForRefresh queues at most one at a
		/// time.
		/// </summary>
		private bool m_bRefreshTree								= false;
		/// <summary>
		/// Reentrancy guard for UpdateManuallyBoundGadgets while it writes model values into
		/// gadgets.
		/// </summary>
		private bool m_bIgnoreChangeEvent						= false;
		/// <summary>
		/// Makes Dispose run its body once, whichever path calls it first.
		/// </summary>
		private bool m_disposed									= false;

		#endregion

		#region Persistence & Callbacks

		private IBookmarkManager BookmarkManager
		{
			// May be null; OpenWindow uses it with a null-conditional call.
			get { return SolbeTec.IDE.BookmarkManager; }
		}

		/// <summary>
		/// Returns a one-element array: the current group, or else the first project group. If the
		/// project has no groups, that element is null.
		/// </summary>
		public IReadOnlyList<ResourceBase> GetResourceIds()
		{
			if( CurrentGroup != null )
				return new[] { CurrentGroup };

			return new[] { DefaultTextureGroup };
		}

		/// <summary>
		/// Same command name used to open further windows, register the bookmark type and register
		/// this window for layout saving.
		/// </summary>
		public string OpenCommand
		{
			get { return "manage_texture_groups"; }
		}

		#endregion

		#region Properties

		private GMProject Project
		{
			get { return ProjectManager.Current; }
		}

		private ResourceList<GMTextureGroup> TextureGroups
		{
			get { return Project.TextureGroups; }
		}

		/// <summary>
		/// The default group is defined by position: whatever is first in the project's group list.
		/// </summary>
		private GMTextureGroup DefaultTextureGroup
		{
			get { return TextureGroups.FirstOrDefault(); }
		}

		/// <summary>
		/// Compared by reference with the first group. It is also true when there is no current
		/// group and the list is empty, since both sides are null.
		/// </summary>
		public bool IsDefaultGroup
		{
			get { return ReferenceEquals(CurrentGroup, TextureGroups.FirstOrDefault()); }
		}

		private GMTextureGroup CurrentGroup
		{
			get; set;
		}

		/// <summary>
		/// Called after each setting change; it rebuilds only the context menu's open handler and
		/// move-to submenu.
		/// </summary>
		public void ConfigChanged()
		{
			// Rebuild context menu
			BuildContextMenu_MoveToSubMenu();
		}

		public ModulePackage Package
		{
			get { return m_ide; }
		}

		/// <summary>
		/// When true, RefreshTargetPlatformCheckboxes does nothing.
		/// </summary>
		public bool IgnoreTargetsChanged { get; set; }

		public GMBaseGroup CurrentBaseGroup
		{
			get { return CurrentGroup; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// If a window already exists, it is focused and panned to, and this new module instance
		/// deactivates itself. Otherwise Params may hold an XmlNode (layout restore, which opens
		/// later), a GMTextureGroup, or a list of resources with an optional TabItem second. When
		/// no tab is given, the current workspace is used.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			if (m_window != null)
			{
				_ide.WindowManager.SetFocus(m_window, true);
				_ide.WindowManager.PanToGadget(m_window);
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				return;
			}

			// Created before anything else so CreateGadgets can bind target platforms and the
			// explorer button through it.
			m_helper = new AudioTextureGroupsHelper(this);

			m_ide = _ide;

			GMTextureGroup group = null;

			TabItem workspace = null;

			if (((object[])_ide.Params) != null && ((object[])_ide.Params).Any())
			{
				XmlNode xml = ((object[])_ide.Params)[0] as XmlNode;
				if (xml != null)
				{
					// Layout restore opens the window later, from LoadProjectLayout's deferred
					// callback, so nothing else happens here.
					LoadProjectLayout(xml);
					return;
				}

				TabItem tab = ((object[])_ide.Params).Length > 1 ? ((object[])_ide.Params)[1] as TabItem : null;
				if (tab == null)
				{
					tab = _ide.WindowManager.CurrentWorkspace;
				}

				workspace = tab;
				// May stay null; OpenWindow then falls back to the last edited group or index 0.
				group = ((object[])_ide.Params)[0] as GMTextureGroup;
				if (group == null)
				{
					var guis = ((object[])_ide.Params)[0] as IReadOnlyList<ResourceBase>;
					if (guis != null && guis.Any())
					{
						group = guis[0] as GMTextureGroup;
						// Only the first group opens in this window; each remaining entry is
						// passed to the same manage_texture_groups command with the same
						// workspace.
						foreach (GMTextureGroup o in guis.Skip(1))
						{
							Command.execute("manage_texture_groups", o, workspace);
						}
					}
				}
			}

			OpenWindow(group, workspace);
		}

		/// <summary>
		/// Writes a TextureGroupManager element holding the active group's name and the window's
		/// workspace chain. LoadProjectLayout reads back the same ActiveGroup attribute and
		/// WorkspaceChain child.
		/// </summary>
		void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
		{
			XmlElement xmlElement = _xmlDoc.CreateElement("TextureGroupManager");
			_layoutNode.AppendChild(xmlElement);

			if (CurrentGroup != null)
			{
				xmlElement.SetAttribute("ActiveGroup", CurrentGroup.name);
			}

			// Store parent chain info
			WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_window);
			if (chain != null)
				new WorkspaceChainInfo(chain, "WorkspaceChain").SaveLayout(_xmlDoc, xmlElement);
		}

		/// <summary>
		/// Reads the saved group name and workspace chain, then defers opening until the IDE
		/// finishes restoring its layout. If no project is open or no group has the saved name, the
		/// module deactivates instead of opening.
		/// </summary>
		void LoadProjectLayout(XmlNode _xmlNode)
		{
			XmlNode node = _xmlNode;

			string valueToSelect = null;
			if (node.Attributes != null)
			{
				XmlAttribute activeSheetAttrib = node.Attributes["ActiveGroup"];
				if (activeSheetAttrib != null)
				{
					valueToSelect = activeSheetAttrib.Value;
				}
			}

			// Captured now, at load time, because the deferred callback runs later when the
			// current workspace may differ.
			TabItem layoutParentTab	= m_ide.WindowManager.CurrentWorkspace;

			// Retrieve the workspace chain info
			XmlNode chainInfoNode = node.SelectSingleNode("WorkspaceChain");
			WorkspaceChainInfo chainInfo = null;
			if (chainInfoNode != null)
			{
				chainInfo = new WorkspaceChainInfo("WorkspaceChain");
				chainInfo.LoadLayout(chainInfoNode);
			}

			// We need to wait for the IDE to finish loading before we can possibly open the resouce / window.
			IDE.OnCompleteLayoutRestoreDo(
				() =>
				{
					// In case everything was closed in IDE
					var project = ProjectInfo.Current;

					// The null-conditional covers the case where no project is current when the
					// deferred callback runs.
					var texturegroup = project?.TextureGroups.Find(x => x.name == valueToSelect);

					// Shouldn't fail here.
					if (texturegroup != null)
						OpenWindow(texturegroup, layoutParentTab, chainInfo);
					else
						PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				});
		}

		/// <summary>
		/// The order matters here. Gadgets must exist before the combo is filled, and the combo is
		/// filled before handlers are attached. The explicit selection near the end runs after
		/// SubscribeToGadgets, so it drives CurrentTextureGroupChanged. Returns with nothing hooked
		/// if the layout cannot be created.
		/// </summary>
		void OpenWindow(GMTextureGroup _texturegroup, TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
		{
			// Create layout from XML file
			if (!CreateGadgets())
				return;

			m_ide.WindowManager.AddChainRoot(m_window, _workspace);
			m_ide.WindowManager.SetFocus(m_window, true);
			m_ide.WindowManager.PanToGadget(m_window);

			UpdateTextureGroups(false);
			SubscribeToGadgets();

			// Subscribe to resource add / removal
			Project.OnResourceAdded += OnResourceAddOrRemove;
			Project.OnResourceRemoved += OnResourceAddOrRemove;
			Project.OnActiveConfigChanged += OnActiveConfigChanged;
			// Watches every project resource's textureGroupId property, so reassigning a sprite,
			// tileset or font from anywhere reaches OnProjectChanged_TextureGroup.
			Project.StartWatchingForChange(OnProjectChanged_TextureGroup, "textureGroupId");

			// Now restore the workspace chain info
			if (_chainInfo != null)
				m_ide.WindowManager.FindParentChain(m_window).RestoreWorkspaceChainInfo(_chainInfo);

			ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "manage_texture_groups");
			Command.execute("register_bookmark_type", this, "manage_texture_groups");

			BookmarkManager?.ApplyActiveBookmarks<TextureGroupBookmark>(
				m_window,
				bm => bm == m_bookmark);

			// Select the value we were asked to (or just current index, if there are none added yet)
			GMTextureGroup tex = _texturegroup ?? m_lastEditedGroup;
			int index = 0;
			if (tex != null)
			{
				index = TextureGroups.IndexOf(tex);
			}
			
			// Setup selections
			if (index < 0)
				index = 0;

			m_comboCurrentGroup.SelectionListBox.SelectListItem(index);
			// Teardown mirrors OpenWindow. It clears the static window and the selection (which
			// disposes the preview), stops watching the current group, and unhooks project events
			// if a project is still loaded. It then remembers the group for the next open and
			// deactivates the module.
			m_window.OnDestroyed.DoEveryTime(_g =>
			{
				m_window = null;

				ResourceSelected(null);
				if (CurrentGroup != null)
				{
					((ResourceBase)CurrentGroup).StopWatchingForChange(OnTextureGroupChanged);
				}

				if (Project != null)
				{
					Project.OnResourceAdded -= OnResourceAddOrRemove;
					Project.OnResourceRemoved -= OnResourceAddOrRemove;
					Project.OnActiveConfigChanged -= OnActiveConfigChanged;
					Project.StopWatchingForChange(OnProjectChanged_TextureGroup);
				}

				m_lastEditedGroup = CurrentGroup;

				PluginManager.ResourceEditorManager.DeactivateModule(typeof(TextureGroupPlugin), this);
			});
		}

		/// <summary>
		/// A configuration switch refills the group combo keeping the current selection, and
		/// refreshes platform checkboxes.
		/// </summary>
		void OnActiveConfigChanged(string _config)
		{
			UpdateTextureGroups(false);
			RefreshTargetPlatformCheckboxes();
		}

		/// <summary>
		/// Builds the window from the TextureGroupsWindow layout and caches its gadgets by name.
		/// Returns false if the layout is empty or its first gadget is not a Window. The string
		/// Tags on the format and load type items are the exact values stored in the group and
		/// matched in UpdateManuallyBoundGadgets. Item 0 of each combo is the fallback display.
		/// </summary>
		bool CreateGadgets()
		{
			IList<IGadget> windowLayout = m_ide.WindowManager.CreateLayout("TextureGroupsWindow");
			if (windowLayout == null || !windowLayout.Any())
				return false;

			m_window = windowLayout[0] as Window;
			if (m_window == null)
				return false;

			m_comboCurrentGroup			= m_window.FindGadget<ComboBox>("combo_currentgroup", true);
			m_btnAddNew					= m_window.FindGadget<Button>("btn_addnew", true);
			m_btnDelete					= m_window.FindGadget<Button>("btn_delete", true);

			m_treeView					= m_window.FindGadget<TreeView>("treeview_resources", true);
			m_nodeSprites				= m_window.FindGadget<TreeViewNode>("node_sprites", true);
			m_nodeTilesets				= m_window.FindGadget<TreeViewNode>("node_backgrounds", true);
			m_nodeFonts					= m_window.FindGadget<TreeViewNode>("node_fonts", true);

			m_comboParent				= m_window.FindGadget<ComboBox>("combo_parenttexgroup", true);
			m_compressFormat			= m_window.FindGadget<ComboBox>("combo_format", true);
			m_loadType					= m_window.FindGadget<ComboBox>("combo_loadtype", true);

			m_directory					= m_window.FindGadget<TextBox>("textbox_directory", true);
			m_options					= m_window.FindGadget<TextBox>("textbox_options", true);

			m_nodeSpritesEmpty			= m_window.FindGadget<TreeViewNode>("node_empty_sprites", true);
			m_nodeTilesetsEmpty			= m_window.FindGadget<TreeViewNode>("node_empty_backgrounds", true);
			m_nodeFontsEmpty			= m_window.FindGadget<TreeViewNode>("node_empty_fonts", true);

			m_previewArea				= m_window.FindGadget<PreviewPanArea>("preview_area", true);
			m_autocrop					= m_window.FindGadget<CheckBox>("chck_autocrop", true);
			m_mipmap					= m_window.FindGadget<CheckBox>("chck_mipmap", true);
			m_allowscale				= m_window.FindGadget<CheckBox>("chck_scaling", true);
			m_borderSize				= m_window.FindGadget<NumericTextBox>("num_border", true);

			m_resourceMenu				= m_window.FindGadget<ContextMenu>("resource_menu", true);

			// Add options
			m_compressFormat.AddItem(new Label() { LocalisationCaption = "Format_BZ2", Tag = "bz2" });
			m_compressFormat.AddItem(new Label() { LocalisationCaption = "Format_QOI", Tag = "qoi" });
			m_compressFormat.AddItem(new Label() { LocalisationCaption = "Format_PNG", Tag = "png" });
			m_compressFormat.AddItem(new Label() { LocalisationCaption = "Format_Custom", Tag = "custom" });

			m_loadType.AddItem(new Label() { LocalisationCaption = "LoadType_Default", Tag = "default" });
			m_loadType.AddItem(new Label() { LocalisationCaption = "LoadType_Dynamic", Tag = "dynamicpages" });

			Button explorerButton		= m_window.FindGadget<Button>("btn_explorer", true);
			// The explorer offers only sprites, tilesets and fonts; a picked asset is handled by
			// ResourceSelectedExplorer.
			explorerButton?.OnButtonClick.DoEveryTime(() => m_helper.ShowAssetExplorer(new [] { typeof(GMSprite), typeof(GMTileSet), typeof(GMFont) }, ResourceSelectedExplorer));

			m_comboCurrentGroup.OnGadgetEdited.DoEveryTime(
				_gadget =>
				{
					// After any rename attempt, the editable text is reset to the group's actual
					// name. A rejected name therefore reverts on screen.
					RenameCurrentTextureGroup();

					//Special fix for comboboxes that are editable.
					var tb = m_comboCurrentGroup.DisplayGadget as TextBox;
					if (tb != null)
						tb.Text = CurrentGroup?.name;
				});

			m_helper.BindTargetPlatforms(m_window);
			return true;
		}

		void SubscribeToGadgets()
		{
			// The directory and options boxes use delayed text events, so the model is written
			// after typing settles rather than on each keystroke.
			m_comboCurrentGroup.OnSelectionChange.DoEveryTime(CurrentTextureGroupChanged);
			m_comboParent.OnSelectionChange.DoEveryTime(CurrentParentChanged);
			m_compressFormat.OnSelectionChange.DoEveryTime(FormatChanged);
			m_loadType.OnSelectionChange.DoEveryTime(LoadTypeChanged);
			m_directory.OnDelayedTextChanged.DoEveryTime(DirectoryChanged);
			m_options.OnDelayedTextChanged.DoEveryTime(OptionsChanged);

			m_btnAddNew.OnButtonClick.DoEveryTime(AddNewTextureGroup);
			m_btnDelete.OnButtonClick.DoEveryTime(DeleteCurrentTextureGroup);

			m_previewArea.OnRender.DoEveryTime(RenderPreviewBackground);
			m_previewArea.OnClientRender.DoEveryTime(RenderPreviewArea);

			m_treeView.OnNodeSelected.DoEveryTime(OnResourceSelected);

			m_autocrop.OnUpdated.DoEveryTime(AutoCropUpdated);
			m_mipmap.OnUpdated.DoEveryTime(MipMapUpdated);
			m_allowscale.OnUpdated.DoEveryTime(AllowScaleUpdated);

			m_borderSize.OnUpdate.DoEveryTime(BorderSizeUpdated);

			// Each time the context menu opens, Open and Move to are enabled only when a resource
			// is selected. Move to is also disabled when its submenu has no entries, which happens
			// when the project has a single group.
			m_resourceMenu.OnActiveStateChange.DoEveryTime(_state =>
				{
					if (_state)
					{
						MenuEntry openEntry = m_resourceMenu.RetrieveEntry("menu_open", false);
						SubMenuEntry movetoEntry = m_resourceMenu.RetrieveEntry("menu_moveto", false) as SubMenuEntry;

						if (m_selectedResource == null)
						{
							if (openEntry != null)
								openEntry.Deactivated = true;
							if (movetoEntry != null)
								movetoEntry.Deactivated = true;
						}
						else
						{
							if (openEntry != null)
								openEntry.Deactivated = false;
							if (movetoEntry != null)
								movetoEntry.Deactivated = false;
						}

						if (movetoEntry.SubMenu.EntryCount == 0)
							movetoEntry.Deactivated = true;
					}
				});
		}

		/// <summary>
		/// Keeps the owned field and the preview gadget pointing at the same texture.
		/// </summary>
		void SetPreviewTexture(TextureRef _tex)
		{
			m_previewTexture					= _tex;
			m_previewArea.Texture				= _tex;
		}

		/// <summary>
		/// Assigns the picked asset to the current group directly, without an undo entry, and makes
		/// it the selected resource. Tags that are not resources are ignored.
		/// </summary>
		void ResourceSelectedExplorer(GUIBase _gadget)
		{
			ResourceBase res = _gadget.Tag as ResourceBase;

			if (res == null)
			{
				return;
			}

			if (res is GMSprite sprite)
			{
				sprite.textureGroupId = CurrentGroup;
			}
			else if (res is GMTileSet tileset)
			{
				tileset.textureGroupId = CurrentGroup;
			}
			else if (res is GMFont font)
			{
				font.textureGroupId = CurrentGroup;
			}

			ResourceSelected(res);
		}

		private void AllowScaleUpdated(bool _checked)
		{
			// Returning when the model already matches means that UpdateManuallyBoundGadgets
			// writing the model value into the checkbox adds no undo entry.
			if (CurrentGroup == null || CurrentGroup.isScaled == _checked)
				return;

			UndoManager.DoUndoableAction("Set scaled to " + _checked, CurrentGroup, () => CurrentGroup.isScaled = _checked, CurrentGroup);
			ConfigChanged();
		}

		private void AutoCropUpdated(bool _checked)
		{
			if (CurrentGroup == null || CurrentGroup.autocrop == _checked)
				return;

			UndoManager.DoUndoableAction("Set auto crop to " + _checked, CurrentGroup, () => CurrentGroup.autocrop = _checked, CurrentGroup);
			ConfigChanged();
		}

		/// <summary>
		/// The model stores a mip count, and any nonzero count shows as checked. Checking stores -1
		/// and raises the border to at least 8 in both model and text box, all in one undo action.
		/// Example: border 2 becomes 8, border 12 is kept. Unchecking stores 0 and leaves the
		/// border alone.
		/// </summary>
		private void MipMapUpdated(bool _checked)
		{
			if (CurrentGroup == null || (CurrentGroup.mipsToGenerate != 0) == _checked)
				return;

			UndoManager.DoUndoableAction("Set mipmap to " + _checked, CurrentGroup, () =>
			{
				if (_checked)
				{
					CurrentGroup.mipsToGenerate = -1;
					if (CurrentGroup.border < 8)
					{
						const int minimumBorder = 8;
						m_borderSize.Text = minimumBorder.ToString();
						CurrentGroup.border = minimumBorder;
					}
				}
				else
				{
					CurrentGroup.mipsToGenerate = 0;
				}
			}, CurrentGroup);
			ConfigChanged();
		}

		/// <summary>
		/// A null Tag is the None item and clears the parent directly. A Tag that is not a group
		/// means text was typed, so the name is looked up. An unknown name, no current group, or
		/// choosing the group itself resets the display to None without changing the model. A real
		/// change goes through UndoManager.
		/// </summary>
		private void CurrentParentChanged(GUIBase _selection)
		{
			if (_selection == null)
				return;

			if (_selection.Tag == null)
			{
				// None clicked
				if (CurrentGroup != null)
				{
					CurrentGroup.groupParent = null;
				}

				return;
			}

			GMTextureGroup parentGroup = _selection.Tag as GMTextureGroup;
			if (parentGroup == null)
			{
				// manual entry to text box, find it
				string newvalue = m_comboParent.ValueToString();
				parentGroup = GetGroupByName(newvalue);
			}

			if (CurrentGroup == null || parentGroup == null)
			{
				m_comboParent.SetDisplayGadget(m_comboParent.SelectionListBox.Items[0]);
				return;
			}

			if (CurrentGroup == parentGroup)
			{
				MessageDialog.ShowWarning("TextureAudioGroups_CyclicParent_Title", "TextureAudioGroups_CyclicParent");
				m_comboParent.SetDisplayGadget(m_comboParent.SelectionListBox.Items[0]);
				return;
			}

			if (CurrentGroup.groupParent == parentGroup)
				return;

			UndoManager.DoUndoableAction("Set parent to " + parentGroup.name, CurrentGroup, () => CurrentGroup.groupParent = parentGroup, CurrentGroup);
			ConfigChanged();
		}

		private void BorderSizeUpdated()
		{
			// The cast drops any fractional part of the numeric value before comparing with the
			// stored border.
			int v = (int)m_borderSize.Value;

			if (CurrentGroup == null || CurrentGroup.border == v)
				return;

			UndoManager.DoUndoableAction("Set border to " + v, CurrentGroup, () => CurrentGroup.border = v, CurrentGroup);
			ConfigChanged();
		}

		/// <summary>
		/// The new name is based on the selected group's caption, except for the default group or
		/// an empty caption, where "texgroup" is used. SelectLastItem picks the final combo entry,
		/// which is the new group only once the combo has been refilled with it last.
		/// </summary>
		private void AddNewTextureGroup()
		{
			string name = m_comboCurrentGroup.SelectionListBox.SelectedCaption();
			if (IsDefaultGroup || string.IsNullOrEmpty(name))
				name = "texgroup";

			var tg = new GMTextureGroup();
			tg.name = GetUniqueGroupName(name);
			Project.AddResourceToProject(tg, Project);
			ConfigChanged();
			m_comboCurrentGroup.SelectionListBox.SelectLastItem();
		}

		private void DeleteCurrentTextureGroup()
		{
			if (CurrentBaseGroup == null)
				return;

			// Remembers the previous index so the group before the deleted one is selected once
			// the removal refills the list. Example: deleting index 2 stores 1.
			m_selectGroupAfterDelete = TextureGroups.IndexOf(CurrentGroup) - 1;

			// Members are moved to the default group before the group is removed, so no sprite,
			// tileset or font is left pointing at a removed group.
			var assign = GetResourcesInGroup();
			ResetResourceToDefault(assign);
			CurrentBaseGroup.RemoveResourceFromProject();
		}

		/// <summary>
		/// The list is built eagerly, so reassigning textureGroupId in ResetResourceToDefault
		/// cannot change the set while it is being walked. Null resource lists are skipped.
		/// </summary>
		private IEnumerable<ResourceBase> GetResourcesInGroup()
		{
			var resources = new List<ResourceBase>();

			var sprites = ResourcesHelper.RetrieveResourceListByType<GMSprite>();
			if (sprites != null)
			resources.AddRange(sprites.Where(_spr => _spr.textureGroupId == CurrentGroup));

			var tilesets = ResourcesHelper.RetrieveResourceListByType<GMTileSet>();
			if (tilesets != null)
				resources.AddRange(tilesets.Where(_ts => _ts.textureGroupId == CurrentGroup));

			var fonts = ResourcesHelper.RetrieveResourceListByType<GMFont>();
			if (fonts != null)
				resources.AddRange(fonts.Where(_fnt => _fnt.textureGroupId == CurrentGroup));

			return resources;
		}

		/// <summary>
		/// Rejects a name already used by another resource or matching any texture group without
		/// regard to case, and shows a warning instead. Because the current group is included in
		/// that search, changing only case is also rejected. Example: "Tex" to "tex" finds the
		/// group itself.
		/// </summary>
		private void RenameCurrentTextureGroup()
		{
			if (CurrentGroup == null) return;

			string newname = m_comboCurrentGroup.ValueToString();

			if (newname != CurrentGroup.name)
			{
				// Check for duplicates in current files
				if (!ResourcesHelper.ValidateResourceNameIsUnique(newname, CurrentGroup)
					|| ProjectInfo.Current.TextureGroups.Find(_res => newname.Equals(_res.name, StringComparison.OrdinalIgnoreCase)) != null)
				{
					ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", "InvalidName_NameInUse", new[] { newname });
					return;
				}

				m_helper.RenameGroup(CurrentGroup, newname);
			}
		}

		/// <summary>
		/// Draws the frame texture over the area from a source region at the pan offset, shrunk by
		/// the zoom. Example: a 400x300 area at scale 2 samples a 200x150 region.
		/// </summary>
		void RenderPreviewBackground(TimeSpan _delta, rect _contentarea)
		{
			Scene.DrawTexturedQuadRegion(m_previewArea.FrameTexture, _contentarea,
				new rect(m_previewArea.Layout.ClipOffsetX, m_previewArea.Layout.ClipOffsetY,
				         _contentarea.w / m_previewArea.Layout.ClipScale, _contentarea.h / m_previewArea.Layout.ClipScale));
		}

		void RenderPreviewArea(TimeSpan _deltatime, rect _contentarea)
		{
			_contentarea.Centre();

			// Render preview texture
			if (m_previewTexture != null)
			{
				Scene.DrawTexturedQuad(m_previewTexture, new point());
			}
		}

		void OnResourceSelected(TreeViewNode _gadgetselected)
		{
			// Category and placeholder nodes carry no resource Tag, so clicking them clears the
			// selection.
			ResourceSelected(_gadgetselected == null ? null : _gadgetselected.Tag as ResourceBase);
		}

		void OpenResource()
		{
			if (m_selectedResource != null)
			{
				ResourcesHelper.OpenResourceEditor(m_selectedResource, null);
			}
		}

		void FormatChanged(GUIBase _selection)
		{
			if (_selection == null)
				return;

			if (_selection.Tag == null)
			{
				// None clicked
				if (CurrentGroup != null)
				{
					CurrentGroup.groupParent = null;
				}

				return;
			}

			// The string Tags set in CreateGadgets are stored as is; there is no undo entry for
			// format changes.
			CurrentGroup.compressFormat = (string)_selection.Tag;
			ConfigChanged();
		}

		void LoadTypeChanged(GUIBase _selection)
		{
			if (_selection == null)
				return;

			if (_selection.Tag == null)
			{
				// None clicked
				if (CurrentGroup != null)
				{
					// A None selection resets the load type to "default", matching the first
					// item's Tag.
					CurrentGroup.loadType = "default";
				}

				return;
			}

			CurrentGroup.loadType = (string)_selection.Tag;
			ConfigChanged();
		}

		void DirectoryChanged(string _value)
		{
			CurrentGroup.directory = _value;
			ConfigChanged();
		}

		void OptionsChanged(string _value)
		{
			CurrentGroup.customOptions = _value;
			ConfigChanged();
		}

		/// <summary>
		/// Moves change watching from the old group to the new one. A null selection unbinds the
		/// window and selects item 0. A real group is bound, its platform checkboxes refreshed, and
		/// any preview released.
		/// </summary>
		void CurrentTextureGroupChanged(GUIBase _item)
		{
			if (CurrentGroup != null)
			{
				CurrentGroup.StopWatchingForChange(OnTextureGroupChanged);
			}

			CurrentGroup = _item?.Tag as GMTextureGroup;

			if (CurrentGroup == null)
			{
				m_window.UnbindModelObject();

				m_comboCurrentGroup.SelectionListBox.SelectListItem(0);
			}
			else
			{
				CurrentGroup.StartWatchingForChange(OnTextureGroupChanged);

				// Setup bindings
				m_window.BindModelObject(CurrentGroup);

				RefreshTargetPlatformCheckboxes();
				DisposePreviewTexture();
			}

			// Create a 'List' of texture groups for the gadget to indicate parents
			m_comboParent.SelectionListBox.RemoveAllListItems(false);
			m_comboParent.AddItem(CreateNewTextureGroupItem(null));
			foreach (GMTextureGroup texgroup in TextureGroups)
			{
				if (texgroup != CurrentGroup)
					m_comboParent.AddItem(CreateNewTextureGroupItem(texgroup));
			}

			PopulateResourceTree();
			UpdateManuallyBoundGadgets();

			// Have to do some things with the Default texture group
			if (IsDefaultGroup)
			{
				m_btnDelete.RequestDisabled = true;
				m_comboCurrentGroup.Editable = false;
			}
			else
			{
				m_btnDelete.RequestDisabled = false;
				m_comboCurrentGroup.Editable = true;
			}
		}

		/// <summary>
		/// For each category, the placeholder is detached without being destroyed, all other
		/// children are destroyed, and the current group's members are added sorted by name. Each
		/// node gets double-click open and the context menu. A placeholder goes back only if its
		/// category ended up empty. The move-to menu is rebuilt last, since the group list may have
		/// changed.
		/// </summary>
		private void PopulateResourceTree()
		{
			// Sort out the resources we're looking at. Only really have to update the Reosurces section
			if (m_treeView.Destroyed) return;

			m_nodeSprites.RemoveNode(m_nodeSpritesEmpty, false);
			m_nodeSprites.RemoveAllNodes(true);
			IEnumerable<GMSprite> sprs = ResourcesHelper.RetrieveResourceListByType<GMSprite>().Where(spr => spr.textureGroupId == CurrentGroup).OrderBy(res => res.name);
			foreach (GMSprite spr in sprs)
			{
				TreeViewNode node				= m_treeView.AddNode(CreateResourceGUIItem(spr), m_nodeSprites);
				node.Tag						= spr;

				node.OnMouseLeftDoubleClick.DoEveryTime((_mousex, _mousey, _buttons) => OpenResource());

				m_resourceMenu.AttachToGadget(node, true);
			}

			m_nodeTilesets.RemoveNode(m_nodeTilesetsEmpty, false);
			m_nodeTilesets.RemoveAllNodes(true);
			IEnumerable<GMTileSet> tilesets = ResourcesHelper.RetrieveResourceListByType<GMTileSet>().Where(ts => ts.textureGroupId == CurrentGroup).OrderBy(res => res.name);
			foreach (GMTileSet ts in tilesets)
			{
				TreeViewNode node				= m_treeView.AddNode(CreateResourceGUIItem(ts), m_nodeTilesets);
				node.Tag						= ts;

				node.OnMouseLeftDoubleClick.DoEveryTime((_mousex, _mousey, _buttons) => OpenResource());

				m_resourceMenu.AttachToGadget(node, true);
			}

			m_nodeFonts.RemoveNode(m_nodeFontsEmpty, false);
			m_nodeFonts.RemoveAllNodes(true);
			IEnumerable<GMFont> fonts = ResourcesHelper.RetrieveResourceListByType<GMFont>().Where(fnt => fnt.textureGroupId == CurrentGroup).OrderBy(res => res.name);
			foreach (GMFont fnt in fonts)
			{
				TreeViewNode node				= m_treeView.AddNode(CreateResourceGUIItem(fnt), m_nodeFonts);
				node.Tag						= fnt;

				node.OnMouseLeftDoubleClick.DoEveryTime((_mousex, _mousey, _buttons) => OpenResource());

				m_resourceMenu.AttachToGadget(node, true);
			}

			if (!m_nodeSprites.Nodes.Any())
			{
				m_treeView.AddNode(m_nodeSpritesEmpty, m_nodeSprites);
			}

			if (!m_nodeTilesets.Nodes.Any())
			{
				m_treeView.AddNode(m_nodeTilesetsEmpty, m_nodeTilesets);
			}

			if (!m_nodeFonts.Nodes.Any())
			{
				m_treeView.AddNode(m_nodeFontsEmpty, m_nodeFonts);
			}

			BuildContextMenu_MoveToSubMenu();
		}

		private void SelectedOnDelete(object _sender)
		{
			var src = (ResourceBase)_sender;

			// Clears the selection only if the deleted resource is the one being previewed.
			if (ReferenceEquals(m_selectedResource, src))
			{
				ResourceSelected(null);
			}
		}

		/// <summary>
		/// Only fonts rebuild their preview when edited. m_skipFontTex drops the change events that
		/// building the font texture itself raises. A load callback redraws and refits once the new
		/// texture arrives.
		/// </summary>
		private void SelectedOnChange(object _sender, string _propertyname)
		{
			if (ReferenceEquals(m_selectedResource, _sender) && !m_skipFontTex)
			{
				if (_sender is GMFont font)
				{
					DisposePreviewTexture();
					m_previewTexture = GetFontPreviewTexture(font);

					m_previewArea.RequireRender = true;

					if (m_previewTexture != null)
					{
						SolbeTec.Graphics.Texture my = m_previewTexture.GetActualTexture();
						my?.ImageRef.OnLoad.DoOnce(PreviewTextureLoaded);
					}
				}
			}
		}

		/// <summary>
		/// Added or removed sprites, tilesets and fonts cause a refresh only if they belong to the
		/// current group. An added or removed group refills the combo and keeps the selection.
		/// </summary>
		private void OnResourceAddOrRemove(ResourceBase _controller)
		{
			ResourceBase resource = _controller;
			if (resource is GMSprite sprite)
			{
				if (sprite.textureGroupId != null && ReferenceEquals(sprite.textureGroupId, CurrentGroup))
				{
					FlagForRefresh();
				}
			}
			else if (resource is GMTileSet tileSet)
			{
				if (tileSet.textureGroupId != null && ReferenceEquals(tileSet.textureGroupId, CurrentGroup))
				{
					FlagForRefresh();
				}
			}
			else if (resource is GMFont font)
			{
				if (font.textureGroupId != null && ReferenceEquals(font.textureGroupId, CurrentGroup))
				{
					FlagForRefresh();
				}
			}
			else if (resource is GMTextureGroup)
			{
				UpdateTextureGroups(false);
			}
		}

		/// <summary>
		/// Any group reassignment refreshes the tree, since a resource may have left or joined the
		/// current group. It is removed from every group's references and added to its new group's
		/// references, so exactly one group holds it.
		/// </summary>
		private void OnProjectChanged_TextureGroup(object _sender, string _property)
		{
			// Check for changes.
			if (_sender is GMSprite || _sender is GMTileSet || _sender is GMFont)
			{
				FlagForRefresh();

				ResourceBase resource = _sender as ResourceBase;
				foreach (GMTextureGroup texgroup in TextureGroups)
				{
					texgroup.RemoveReference(resource);
				}

				if (_sender is GMSprite spr)
				{
					spr.textureGroupId.AddReference(resource);
				}
				else if (_sender is GMTileSet ts)
				{
					ts.textureGroupId.AddReference(resource);
				}
				else if (_sender is GMFont fnt)
				{
					fnt.textureGroupId.AddReference(resource);
				}
			}
		}

		/// <summary>
		/// Coalesces refreshes into one tree rebuild at the next window manager pre-process.
		/// Example: three resources added in one frame cause a single PopulateResourceTree.
		/// </summary>
		private void FlagForRefresh()
		{
			if (m_bRefreshTree == false)
			{
				m_bRefreshTree = true;
				SolbeTec.GUI.WindowManager.OnPreProcess.DoOnce(_delta =>
				{
					m_bRefreshTree = false;
					PopulateResourceTree();
				});
			}
		}

		/// <summary>
		/// The load callback is removed before disposal so a late image load does not call
		/// PreviewTextureLoaded for a texture that is gone.
		/// </summary>
		private void DisposePreviewTexture()
		{
			if (m_previewTexture != null)
			{
				SolbeTec.Graphics.Texture tex = m_previewTexture.GetActualTexture();
				if (tex?.ImageRef != null)
				{
					tex.ImageRef.OnLoad.Remove(PreviewTextureLoaded);
				}

				m_previewTexture.Dispose();
				m_previewTexture = null;
				m_previewArea.Texture = null;
			}
		}

		/// <summary>
		/// Unhooks and releases the previous selection, then hooks the new one. The switch matches
		/// the exact runtime type name, so a subclass gets no preview. Sprites show their first
		/// frame's composite image, and tilesets only a generated tile map. An unloaded texture
		/// fits and redraws when it loads; a loaded one does so immediately.
		/// </summary>
		private void ResourceSelected(ResourceBase _controller)
		{
			if (m_selectedResource != null)
			{
				m_selectedResource.StopWatchingForChange(SelectedOnChange);
				m_selectedResource.OnDeleted -= SelectedOnDelete;
			}

			DisposePreviewTexture();
			m_selectedResource = _controller;

			if (_controller == null)
			{
				return;
			}

			if (m_selectedResource != null)
			{
				m_selectedResource.StartWatchingForChange(SelectedOnChange);
				m_selectedResource.OnDeleted += SelectedOnDelete;
			}
			
			switch( _controller.GetType().Name )
			{
				case "GMSprite":
					GMSprite spr = (GMSprite)_controller;
					if( spr.frames.Any() )
					{
						GMSpriteImage image = spr.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositeImage();
						m_previewTexture = image.adapter<GMSpriteImageAdapter>().GetTexture();
					}
					else
					{
						m_previewTexture = null;
					}
					break;
				case "GMTileSet":
					GMTileSetAdapter ts = ((GMTileSet)_controller).adapter<GMTileSetAdapter>();
					if (ts.UseGeneratedTileMap()) //If using generated tilemap, display it.
					{
						string genTilemap = ts.GeneratedTileMap();
						m_previewTexture = TextureManager.Load(genTilemap);
					}
					break;
				case "GMFont":
					GMFont font = (GMFont)_controller;
					m_previewTexture = GetFontPreviewTexture(font);
					break;
			}

			// Setup Preview Texture
			if (m_previewTexture != null)
			{
				var tex = m_previewTexture.GetActualTexture();
				if (tex != null)
				{
						if (!tex.IsLoaded)
							tex.ImageRef.OnLoad.DoOnce(PreviewTextureLoaded);
				}
			}
			SetPreviewTexture(m_previewTexture);

			if (m_previewTexture != null && m_previewArea != null && m_previewTexture.IsLoaded)
			{
				m_previewArea.ZoomCentreFit(false);
				m_previewArea.RequireRender = true;
			}
		}

		/// <summary>
		/// Loads the font's texture file if it exists, otherwise generates one. wait() blocks until
		/// the existence check finishes. m_skipFontTex is held true for the whole call.
		/// </summary>
		private TextureRef GetFontPreviewTexture(GMFont _font)
		{
			TextureRef tex = null;

			// This is annoying, but a side effect of texture making also causing a font save. Used for Font Editor as well
			m_skipFontTex = true;

			string fontTexturePath = _font.adapter<GMFontAdapter>().GetFontTexturePath();
			if (SolbeTec.FileAPI.FileSystem.FileExists(fontTexturePath).wait() == FileError.OK)
			{
				tex = TextureManager.Load(fontTexturePath);
			}
			else
			{
				tex = SolbeTec.Utils.TextureHelper.GenerateFontTexture(_font);
			}

			m_skipFontTex = false;

			return tex;
		}

		private void PreviewTextureLoaded(ImageRef _sender)
		{
			// The texture can finish loading after the window is gone, hence the destroyed check.
			if (m_previewArea != null && !m_previewArea.Destroyed)
			{
				m_previewArea.RequireRender = true;
				m_previewArea.ZoomCentreFit(false);
			}
		}

		/// <summary>
		/// The label is bound to the resource's name property, so a rename updates the tree entry.
		/// </summary>
		private GUIBase CreateResourceGUIItem(ResourceBase _controller)
		{
			GUIBase gui = new Label();
			gui.Tag = _controller;
			gui.BindPropertyName = "name";

			gui.BindModelObject(_controller);
			return gui;
		}

		private void ResetResourceToDefault(IEnumerable<ResourceBase> _resources)
		{
			// The default is whichever group is first; resources of any other type are left
			// untouched.
			var defaultgroup = TextureGroups.FirstOrDefault();

			foreach (var resource in _resources)
			{
				if (resource is GMSprite sprite)
				{
					sprite.textureGroupId = defaultgroup;
				}
				else if (resource is GMTileSet tileSet)
				{
					tileSet.textureGroupId = defaultgroup;
				}
				else if (resource is GMFont font)
				{
					font.textureGroupId = defaultgroup;
				}
			}
		}

		/// <summary> Refresh target platform checkboxes (if visible). Call when target platforms change (through
		///           our gadgets) or when TextureGroup objects are changed by another window. </summary>
		private void RefreshTargetPlatformCheckboxes()
		{
			if (CurrentGroup == null || IgnoreTargetsChanged)
				return;

			m_helper.UpdateTargetPlatforms(m_window);
		}

		private void BuildContextMenu_MoveToSubMenu()
		{
			// The handler is removed before being added so repeated rebuilds leave exactly one
			// OpenResource subscription.
			MenuEntry ment = m_resourceMenu.RetrieveEntry("menu_open", false);
			if (ment == null) return;

			ment.OnButtonClick.Remove(OpenResource);
			ment.OnButtonClick.DoEveryTime(OpenResource);

			SubMenuEntry mentry = m_resourceMenu.RetrieveEntry("menu_moveto", false) as SubMenuEntry;
			if (mentry == null) return;

			if (mentry.SubMenu != null)
				mentry.SubMenu.RemoveAllEntries();

			// Every texture group here will be an option to move
			GMTextureGroup currentTexGroup = CurrentGroup ?? TextureGroups.FirstOrDefault();
			foreach (var texgroup in TextureGroups)
			{
				if (currentTexGroup == texgroup)
				{
					continue;
				}

				mentry.SubMenu.AddEntry(texgroup.name, () =>
				{
					if (!m_treeView.SelectedNodes.Any())
						return;

					foreach (var item in m_treeView.SelectedNodes)
					{
						var resource = item.Tag as ResourceBase;
						if (resource != null)
						{
							if (resource is GMSprite spr)
							{
								spr.textureGroupId = texgroup;
							}
							else if (resource is GMTileSet ts)
							{
								ts.textureGroupId = texgroup;
							}
							else if (resource is GMFont fnt)
							{
								fnt.textureGroupId = texgroup;
							}
						}
					}

					m_treeView.ClearSelectedNodes();
				});
			}

			if (mentry.SubMenu.EntryCount == 0)
				mentry.Deactivated = true;
			else
				mentry.Deactivated = false;
		}

		/// <summary>
		/// A rename refills the combo so the new caption shows, a targets change refreshes platform
		/// checkboxes, and anything else re-syncs the manually bound gadgets.
		/// </summary>
		private void OnTextureGroupChanged(object _sender, string _propertyname)
		{
			switch (_propertyname)
			{
				case "name":
					UpdateTextureGroups(false);
					break;
				case "targets":
					RefreshTargetPlatformCheckboxes();
					break;
				default:
					UpdateManuallyBoundGadgets();
					break;
			}
		}

		/// <summary>
		/// Strips only one trailing digit before asking the project for a unique name. Example:
		/// "group12" is passed on as "group1". An empty string would fail on Last(), which
		/// AddNewTextureGroup avoids by substituting "texgroup".
		/// </summary>
		private string GetUniqueGroupName(string _basedOn)
		{
			// Check for trailing number
			if (char.IsDigit(_basedOn.Last()))
				_basedOn = _basedOn.Substring(0, _basedOn.Length - 1);
			return ProjectManager.Current.MakeUniqueResourceName(_basedOn, typeof(GMTextureGroup));
		}

		/// <summary>
		/// Clears both combos but refills only the group combo; the parent combo is rebuilt in
		/// CurrentTextureGroupChanged. Returns early when the display gadget is gone, as during
		/// teardown.
		/// </summary>
		private void UpdateTextureGroups(bool _selectFirstItem = true)
		{
			// Clean up all of the old children before adding the new ones.
			m_comboCurrentGroup.SelectionListBox.RemoveAllListItems(false);
			m_comboParent.SelectionListBox.RemoveAllListItems(false);

			foreach (GMTextureGroup texgroup in TextureGroups)
			{
				m_comboCurrentGroup.AddItem(CreateNewTextureGroupItem(texgroup));
			}
			if (m_comboCurrentGroup.DisplayGadget == null || m_comboCurrentGroup.DisplayGadget.Destroyed) return;

			// Rebuild submenus
			BuildContextMenu_MoveToSubMenu();

			if (_selectFirstItem)
			{
				m_comboCurrentGroup.ValueFromString("");
				m_comboCurrentGroup.SelectionListBox.SelectFirstItem();
			}
			else
			{
				// Priority: a pending post-delete index, then the current group's position, then
				// 0. Example: with 4 groups and the current one at index 2, item 2 is reselected.
				// A current group no longer in the list gives -1, and the clamp turns that into 0.
				int select = 0;
				if (m_selectGroupAfterDelete != -1)
				{
					select = m_selectGroupAfterDelete;
					m_selectGroupAfterDelete = -1;
				}
				else if (CurrentGroup != null)
				{
					select = TextureGroups.FindIndex(g => g == CurrentGroup);
				}
				select = SolbeTec.Core.Utils.MathHelper.Clamp(select, 0, TextureGroups.Count - 1);
				m_comboCurrentGroup.SelectionListBox.SelectListItem(select);
			}
		}

		private GUIBase CreateNewTextureGroupItem(GMTextureGroup _group)
		{
			// A null group becomes the localised None item with a null Tag, which the selection
			// handlers treat as no parent.
			if (_group == null)
			{
				Label l = new Label();
				l.LocalisationCaption = "TextureAudioGroups_NoneParent";
				l.Tag = null;
				return l;
			}

			Label gui = new Label();
			gui.Caption = _group.name;
			gui.Tag = _group;
			return gui;
		}

		/// <summary> Returns the index position of a gadget within the texture group collection </summary>
		private int GetGroupIndex(GMTextureGroup _texturegroup, bool _factorCurrentIndex = false)
		{
			// With _factorCurrentIndex, the result is the position among groups other than the
			// current one. Example: groups A,B,C,D with current B and target D gives 2; the caller
			// adds 1 for None, selecting parent combo item 3.
			GMTextureGroup texgroup = TextureGroups.FirstOrDefault(_t => _t == _texturegroup);

			if (texgroup == null)
				return -1;

			if (_factorCurrentIndex)
			{
				var currentindex = TextureGroups.IndexOf(CurrentGroup);
				var groupindex = TextureGroups.IndexOf(texgroup);
				if (currentindex < groupindex)
					--groupindex; // To factor for this group missing from selection list
				return groupindex;
			}

			return TextureGroups.IndexOf(texgroup);
		}

		/// <summary> Find texture group by it's name </summary>
		private GMTextureGroup GetGroupByName(string _name)
		{
			// Exact, case-sensitive match on name; the first match wins.
			return TextureGroups.FirstOrDefault(_t => _t.name == _name);
		}

		/// <summary>
		/// One way updates from object (Resource loaded or updated) to GUI gadgets
		/// </summary>
		private void UpdateManuallyBoundGadgets()
		{
			if (CurrentGroup == null)
				return;

			// Writing gadget values can feed back into handlers; this flag stops a nested call
			// from running again mid-update.
			if (m_bIgnoreChangeEvent)
				return;

			m_bIgnoreChangeEvent = true;

			m_autocrop.Checked = CurrentGroup.autocrop;
			// Mipmaps show as checked for any nonzero count, including the -1 written by
			// MipMapUpdated.
			m_mipmap.Checked = CurrentGroup.mipsToGenerate != 0;
			m_allowscale.Checked = CurrentGroup.isScaled;
			m_borderSize.Text = CurrentGroup.border.ToString();

			// Parent Group
			if (m_comboParent.SelectionListBox.ItemCount > 0)
			{
				if (CurrentGroup.groupParent == null)
				{
					// First item is always 'None'
					m_comboParent.SetDisplayGadget(m_comboParent.SelectionListBox.Items[0]);
				}
				else
				{
					// The +1 skips the None item at the top of the parent combo.
					m_comboParent.SelectionListBox.SelectListItem(GetGroupIndex(CurrentGroup.groupParent, true) + 1);
				}
			}

			// Format - Is never Empty
			if (m_compressFormat.SelectionListBox.ItemCount > 0)
			{
				if (CurrentGroup.compressFormat == null)
				{
					// It should always be something by default, but for legecy support
					m_compressFormat.SetDisplayGadget(m_compressFormat.SelectionListBox.Items[0]);
				}
				else
				{
					// Finds the item whose Tag equals the stored format; if none matches, the
					// combo is left showing what it had.
					for (int i = 0; i < m_compressFormat.SelectionListBox.ItemCount; i++)
					{
						if (String.Compare((string) m_compressFormat.SelectionListBox.GetListItem(i).Tag, CurrentGroup.compressFormat) == 0)
						{
							m_compressFormat.SelectionListBox.SelectListItem(i);
							break;
						}
					}
				}
			}

			if (m_loadType.SelectionListBox.ItemCount > 0)
			{
				if (CurrentGroup.loadType == null)
				{
					// It should always be something by default, but for legecy support
					m_loadType.SetDisplayGadget(m_loadType.SelectionListBox.Items[0]);
				}
				else
				{
					int i = 0;
					for (i = 0; i < m_loadType.SelectionListBox.ItemCount; i++)
					{
						if (String.Compare((string) m_loadType.SelectionListBox.GetListItem(i).Tag, CurrentGroup.loadType) == 0)
						{
							m_loadType.SelectionListBox.SelectListItem(i);
							break;
						}
					}

					// Support for legacy loadType
					if (i == m_loadType.SelectionListBox.ItemCount)
					{
						if (CurrentGroup.loadType == "dynamicgroup")
						{
							CurrentGroup.loadType = "dynamicpages";
							for (i = 0; i < m_loadType.SelectionListBox.ItemCount; i++)
							{
								if (String.Compare((string) m_loadType.SelectionListBox.GetListItem(i).Tag, CurrentGroup.loadType) == 0)
								{
									m_loadType.SelectionListBox.SelectListItem(i);
									break;
								}
							}

							ConfigChanged();
						}

						if (i == m_loadType.SelectionListBox.ItemCount)
						{
							m_loadType.SetDisplayGadget(m_loadType.SelectionListBox.Items[0]);
						}
					}
				}
			}

			if (m_directory != null)
			{
				if (CurrentGroup.directory == null)
				{
					m_directory.Text = "";
				}
				else
				{
					m_directory.Text = CurrentGroup.directory;
				}
			}

			if (m_options != null)
			{
				if (CurrentGroup.customOptions == null)
				{
					m_options.Text = "";
				}
				else
				{
					m_options.Text = CurrentGroup.customOptions;
				}
			}

			m_bIgnoreChangeEvent = false;
		}

		/// <summary>
		/// The bookmark is static and created once. It captures the active gadget (or else the
		/// active window) and this instance at that moment, and later calls from any instance
		/// return the same object.
		/// </summary>
		[PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
		public TextureGroupBookmark SetBookmark()
		{
			if (m_bookmark == null)
			{
				m_bookmark = new TextureGroupBookmark()
				{
					_gadget = m_ide.WindowManager.ActiveGadget ??
						m_ide.WindowManager.ActiveWindow,
					_owner = this
				};
			}

			return m_bookmark;
		}

		/// <summary>
		/// Bookmarks of other types are ignored; a matching one just focuses and pans to the open
		/// window, if any.
		/// </summary>
		public void GetBookmark(Bookmark _bookmark)
		{
			if (_bookmark is not TextureGroupBookmark stylebm)
				return;

			if (m_window != null)
			{
				m_ide.WindowManager.SetFocus(m_window, true);
				m_ide.WindowManager.PanToGadget(m_window);
			}
		}

		/// <summary>
		/// Destroying the window runs its OnDestroyed handler, which deactivates the module;
		/// deactivation happens directly only when no window exists.
		/// </summary>
		[PluginFunction("close_texture_group_editor", "close_project_layout", "Close texture group editor", "function")]
		public void CloseTextureGroupEditor()
		{
			if (m_window != null)
			{
				m_window.Destroy();
				return;
			}
			PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
		}

		#endregion

		#region IDisposable Implementation

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~TextureGroupPlugin()
		{
			Dispose(false);
		}

		/// <summary>
		/// Only the managed path releases anything; the finalizer path just marks the object
		/// disposed. Placeholder nodes are destroyed explicitly because, while their category has
		/// resources, they are detached and not part of the tree.
		/// </summary>
		void Dispose(bool _alsoManaged)
		{
			// We might not have been initialised at all.
			if (m_disposed)
				return;
			m_disposed = true;

			if (_alsoManaged)
			{
				DisposePreviewTexture();

				if (m_nodeSpritesEmpty != null && !m_nodeSpritesEmpty.Destroyed)
					m_nodeSpritesEmpty.Destroy();

				if (m_nodeTilesetsEmpty != null && !m_nodeTilesetsEmpty.Destroyed)
					m_nodeTilesetsEmpty.Destroy();

				if (m_nodeFontsEmpty != null && !m_nodeFontsEmpty.Destroyed)
					m_nodeFontsEmpty.Destroy();

				m_ide = null;
			}
		}

		#endregion

		/// <summary>
		/// Bookmark type for this editor; GetBookmark focuses the window when one is followed.
		/// </summary>
		public class TextureGroupBookmark : Bookmark
		{
			public override string DisplayIcon
			{
				get { return "ResourceIcons/EventIcons/icon_event_draw.png"; }
			}
		}
	}
}
