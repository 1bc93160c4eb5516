/*
 * Hosts a visual node-graph editor for one resource document inside a tab, and wires it into IDE
 * commands, focus tracking, undo context and a shared live-preview window. Initialise checks the
 * package parameters and either restores a floating toolbox or builds the editor through
 * CreateEditor, which also subscribes to project-saving and focus events that Dispose later
 * removes. Static state is shared by every open editor: the Modules list, the map of which editor
 * owns each resource's live preview, and the DnDPreferences instance that PluginInitialised loads
 * and refreshes. Live-preview ownership is saved to the project layout by SaveModuleData and read
 * back by LoadModuleData once a document has finished loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Core.CoreOS;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils.SearchReplace;
using FendaRen;
using SolbeTec.Core.Plugins;
using SolbeTec.Core.Security;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.DnD;
using SolbeTec.DnD.Structure;
using SolbeTec.FileAPI;
using Language = SolbeTec.Core.Utils.Language;
using RalvoVel = SolbeTec.Core.Utils.RalvoVel;
using Windows = System.Windows;
using System.Collections.Concurrent;
using SolbeTec.Plugins.CorePlugins.DnD.Gadgets;
using SolbeTec.Plugins.CorePlugins.DnD.Utils;
using SolbeTec.Preferences;
using SolbeTec.Core.Utils.Preferences;
using Colour = SolbeTec.Core.Utils.Colour;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.CorePlugins.DnD
{
	[SolbeTec.Plugins.Attributes.ModuleName("DnDModule", "DnD editor")]
	public class DnDModule : IModule, IDisposable, IResourceEditor, IDndModule
	{
		#region Static State

		/// <summary>
		/// Maps each resource to the single editor whose nodes feed its live preview; the
		/// dictionary key allows at most one owner per resource, and ownership moves to whichever
		/// editor gains focus (see FocusChanged and UpdateLivePreview).
		/// </summary>
		private static readonly Dictionary<ResourceBase, DnDModule> m_previewmodules = new Dictionary<ResourceBase, DnDModule>();

		/// <summary>
		/// Every editor that reached CreateEditor is added here and removed again in Dispose.
		/// </summary>
		public static readonly IList<DnDModule> Modules = new List<DnDModule>();
		/// <summary>
		/// Set by CloseDnDEditor and cleared by Initialise; while it is set, SaveModuleData does
		/// nothing, so preview state saved before the close is not overwritten while tabs are torn
		/// down.
		/// </summary>
		private static bool m_isProjectClosing;

		/// <summary>
		/// Created once, by the first editor to run CreateEditor, using that editor's window
		/// manager, and then shared by all later editors.
		/// </summary>
		public static ApplyToExplorer ApplyToExplorer;

		/// <summary>
		/// These strings match the names given in the Function attributes of the command handlers
		/// below; context menu entries send them to their owner instead of calling the handlers
		/// directly.
		/// </summary>
		public const string CMD_COPY = "dnd_editor_copy";
		public const string CMD_SELECTALL = "dnd_editor_select_all";
		public const string CMD_CUT = "dnd_editor_cut";
		public const string CMD_REMOVE_SELECTED = "dnd_editor_remove_selected";
		public const string CMD_REMOVE_SELECTED2 = "dnd_editor_remove_selected_backspace";
		public const string CMD_PASTE = "dnd_editor_paste";
		public const string CMD_PANTO = "dnd_editor_panto";
		public const string CMD_BREAKPOINT = "dnd_editor_toggle_breakpoints";
		public const string CMD_DISABLE = "dnd_editor_disable";
		public const string CMD_ENABLE = "dnd_editor_enable";
		public const string CMD_COMMENT = "dnd_editor_comment";
		public const string CMD_COMMENT_REMOVE = "dnd_editor_comment_remove";

		/// <summary>
		/// Raised from the PreferencesManager.OnChange handler in PluginInitialised with the
		/// freshly loaded preferences, after the thumbnail sizes have been converted to screen
		/// pixels.
		/// </summary>
		public static WeakEvent<PreferencesChanged> OnPreferencesChanged;

		/// <summary>
		/// Each Prefs-attributed property is tied to the preference key given first in its
		/// attribute; the constructor supplies defaults, and PluginInitialised registers the type
		/// and reads the stored values.
		/// </summary>
		public class DnDPreferences
		{
			public enum eStoryMode
			{
				Never,
				Collapsed,
				Always
			}

			public enum eToolboxLocation
			{
				Left,
				Right
			}

			public const string ToolboxLocationPref = "cloud.Languages.GMLVisual.Toolbox Location";
			public const string ActionSizePref = "cloud.Languages.GMLVisual.Default Thumbnail Size";
			public const string CommentStylePref = "cloud.Text Editors.Visual Editor.Comments";
			public const string DragTimePref = "cloud.Languages.GMLVisual.Drag Time";
			/// <summary>
			/// Not bound by a Prefs attribute; it is read from the general workspace softness key
			/// in the constructor and refreshed on its own when only that key changes.
			/// </summary>
			public int ChainSoftness;
			public const string ConfirmConvertDnD = "cloud.Languages.GMLVisual.Convert DnD Confirm";
			public const string ConfirmDeleteNode = "cloud.Languages.GMLVisual.Delete DnD Node";

			/// <summary>
			/// True when ActualActionSize, converted back to DPI pixels, differs from ActionSize;
			/// for example at a factor of 1.0, an ActualActionSize of 40 against an ActionSize of
			/// 32 means the size has changed and should be saved.
			/// </summary>
			public bool ShouldSaveSettings { get { return (int)(ActualActionSize * GUILayout.ScreenToDPIPixelConversion) != ActionSize; } }

			/// <summary>
			/// Writes only the thumbnail size: it converts ActualActionSize back to DPI pixels,
			/// stores it inside an UpdateBegin/UpdateEnd pair, and then saves the preferences to
			/// the user directory.
			/// </summary>
			public void Save()
			{
				PreferencesManager.UpdateBegin();
				ActionSize = (int)(ActualActionSize * GUILayout.ScreenToDPIPixelConversion);
				PreferencesManager.Set(ActionSizePref, ActionSize);
				PreferencesManager.UpdateEnd();
				PreferencesManager.Save("${user_directory}", true);
			}

			/// <summary>
			/// Static, so one current thumbnail size is shared across all editors;
			/// PluginInitialised resets it to the converted ActionSize each time preferences are
			/// loaded.
			/// </summary>
			public static int ActualActionSize { get; set; }

			[Prefs(ToolboxLocationPref, 1, "What is the default toolbox location?", "GMLVisual_Pref_ToolboxLocation", ePrefType.EnumList)]
			public eToolboxLocation ToolboxLocation { get; set; }

			[Prefs("cloud.Languages.GMLVisual.Story Mode", 2, "When does the story appear next to a node?", "GMLVisual_Pref_StoryMode", ePrefType.EnumList)]
			public eStoryMode StoryMode { get; set; }

			[Prefs(ConfirmConvertDnD, 3, "Automatic button choice on Drag and Drop conversion to script", "Settings_GMLVisualConvert", ePrefType.EnumList, false, false)]
			public ConfirmDialog.eStandardAcceptancePreference ConvertDnDChoice { get; set; }

			[Prefs(ConfirmDeleteNode, 4, "Automatic button choice on node deletion", "Settings_GMLVisualDeleteNode", ePrefType.EnumList, false, false)]
			public ConfirmDialog.eStandardAcceptancePreference DeleteNodeChoice { get; set; }

			[Prefs("cloud.Languages.GMLVisual.Maximum Thumbnail Size", 5, "The maximum size of the Toolbox action thumbnails.", "GMLVisual_Pref_MaxThumbSize", ePrefType.text_int, 16, 512)]
			public int MaxActionSize { get; set; }

			[Prefs("cloud.Languages.GMLVisual.Minimum Thumbnail Size", 6, "The minimum size of the Toolbox action thumbnails.", "GMLVisual_Pref_MinThumbSize", ePrefType.text_int, 16, 512)]
			public int MinActionSize { get; set; }

			[Prefs(ActionSizePref, 7, "The default size of the Toolbox action thumbnails.", "GMLVisual_Pref_ThumbSize", ePrefType.text_int, 16, 512)]
			public int ActionSize { get; set; }

			[Prefs("cloud.Languages.GMLVisual.Recently Used Items", 8, "The maximum amount of recently used actions to be displayed.", "GMLVisual_Pref_RecentlyUsed", ePrefType.text_int, 0, 64)]
			public int MaxRecentlyUsedItems { get; set; }

			[Prefs("cloud.Languages.GMLVisual.Drag Time", 9, "The time in milliseconds to hold the mouse down to drag nodes.", "GMLVisual_Pref_DragTime", ePrefType.text_int, 0)]
			public int DragTime { get; set; }

			[Prefs("cloud.Languages.GMLVisual.Chain Thickness", 10, "The thickness of the chain that connects actions", "GMLVisual_Pref_ChainThickness", ePrefType.text_int, 2, 6)]
			public int ChainThickness { get; set; }

			[Prefs("cloud.Languages.GMLVisual.Collapse New Toolbox", 11, "Should new toolboxes collapse if you have a floating toolbox?", "GMLVisual_Pref_CollapseToolbox", ePrefType.boolean)]
			public bool CollapseToolbox { get; set; }

			[Prefs("cloud.Languages.GMLVisual.Collapse Story", 12, "Should the story panel be collapsed by default?", "GMLVisual_Pref_CollapseStory", ePrefType.boolean)]
			public bool CollapseStory { get; set; }

			[Prefs(CommentStylePref, "Comment text style", "GMLVisual_Pref_CommentStyle", ePrefType.font)]
			public TextStyle CommentStyle { get; set; }

			public DnDPreferences()
			{
				ConvertDnDChoice = ConfirmDialog.eStandardAcceptancePreference.NoPreference;
				DeleteNodeChoice = ConfirmDialog.eStandardAcceptancePreference.NoPreference;
				CollapseToolbox = true;
				ToolboxLocation = eToolboxLocation.Right;
				StoryMode = eStoryMode.Collapsed;
				MaxActionSize = 64;
				MinActionSize = 16;
				DragTime = 350;
				ActionSize = 32;
				ChainThickness = 3;
				MaxRecentlyUsedItems = 5;
				// Comes from a general workspace key rather than a GMLVisual key, so it is read
				// here and not through an attribute.
				ChainSoftness = PreferencesManager.Get<int>("cloud.General Settings.Workspace.Chain Rendering Softness");
				CommentStyle = new TextStyle("#FF70E253", CodeEditorColours.UseDefaultFont, FendaRen.Preferences.eFontStyle.Regular, CodeEditorColours.UseDefaultSize, CodeEditorColours.UseDefaultAA);
			}
		}

		/// <summary>
		/// Signature of the handlers attached to OnPreferencesChanged.
		/// </summary>
		public delegate void PreferencesChanged(DnDPreferences _prefs);
		
		#endregion

		/// <summary>
		/// Fixed from the document's file extension in Initialise; it decides which toolbox and
		/// action libraries are used.
		/// </summary>
		internal eDnDMode Mode { get; private set; }
		/// <summary>
		/// Null when the gadget passed to CreateEditor is not a DocumentTabItem.
		/// </summary>
		public DocumentTabItem TabItem { get; private set; }

		#region IResourceEditor code

		/// <summary>
		/// Returns a single entry: the subresource when one was given, otherwise the main resource.
		/// </summary>
		public IReadOnlyList<ResourceBase> GetResourceIds()
		{
			return new[] { Subresource ?? Resource };
		}

		public string OpenCommand
		{
			get { return string.Empty; }
		}

		public static DnDPreferences Preferences { get; private set; }

		public bool HasFocus { get; private set; }
		
		public ResourceBase Resource { get; private set; }
		public ResourceBase Subresource { get; private set; }
		private bool m_isLoading;
		/// <summary>
		/// Handlers wait here for loading to finish; the IsLoading setter raises it only on the
		/// change from true to false.
		/// </summary>
		private WeakEvent<System.Action> OnLoaded;
		private bool m_disposed;

		public DnDWorkspaceGrid WorkspaceArea { get; set; }

		/// <summary>
		/// Setting the same value again does nothing, so OnLoaded fires once for each completed
		/// load rather than on every assignment.
		/// </summary>
		public bool IsLoading
		{
			get { return m_isLoading; }
			set
			{
				if (value != m_isLoading)
				{
					m_isLoading = value;

					if (!value)
						OnLoaded?.Throw();
				}
			}
		}
		public bool IsClosing { get; private set; }

		public DnDWorkspace Workspace { get; set; }
		public ModulePackage Package { get; private set; }

		public DocumentRef Document { get; private set; }

		/// <summary>
		/// Takes one of three paths. With no parameters the module deactivates. When the first
		/// parameter is XML it only restores a floating toolbox and then deactivates. Otherwise it
		/// expects a GUIBase, a path string or DocumentRef, a ResourceBase, and optionally a
		/// subresource.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			m_isProjectClosing = false;
			Package = _ide;

			// Params being null or empty both count as "no parameters".
			if (!(Package.Params?.Any() ?? false))
			{
				PluginManager.DeactivateModule(GetType(), this);
				return;
			}

			var xml = Package.Params[0] as XmlNode;
			if (xml != null)
			{
				if (xml.Name == "Toolbox")
					LoadFloatingToolbox(xml);

				// Deactivates after any XML parameter, whether or not a toolbox was restored, so
				// this instance never opens an editor.
				PluginManager.DeactivateModule(GetType(), this);
				return;
			}

			if (Package.Params.Length < 3
				|| (!(Package.Params[0] is GUIBase))
				|| (!(Package.Params[1] is string) && !(Package.Params[1] is DocumentRef))
				|| !(Package.Params[2] is ResourceBase))
			{
				PluginManager.DeactivateModule(GetType(), this);
				return;
			}

			Resource = (ResourceBase)Package.Params[2];
			if (Package.Params.Length > 3 && (Package.Params[3] is ResourceBase))
				Subresource = (ResourceBase)Package.Params[3];
			// A DocumentRef passed in is used as is; a string is treated as a document path and
			// wrapped with DocumentRef.Create.
			Document = Package.Params[1] as DocumentRef;
			if (Document == null)
				Document = DocumentRef.Create((string)Package.Params[1], Resource, Subresource);
			Mode = GetDnDMode(Document);
			// Read-only documents are not syntax checked.
			Document.AllowSyntaxCheck = !Document.IsReadOnly;

			CreateEditor((GUIBase)Package.Params[0]);
		}

		[Function("update_dnd_document", summary: "reload DnD Documents for specified resource")]
		public void UpdateDnDDocument(ResourceBase _resource, ResourceBase _subresource)
		{
			if (!ReferenceEquals(_resource, Resource) && !ReferenceEquals(_subresource, Subresource))
				return;

			Workspace.ReloadDocument();
		}

		[Function("highlight_dnd_node", summary: "Highlight the specified DnD node.")]
		public void HighlightDnDNode(ResourceBase _resource, ResourceBase _subresource, string _dndHash)
		{
			if (!ReferenceEquals(_resource, Resource) && !ReferenceEquals(_subresource, Subresource))
				return;

			var node = Workspace.AllNodes.FirstOrDefault(_node => _node.Node.UniqueHash == _dndHash);
			if (node == null)
				return;

			Workspace.DeselectAllNodes();
			Workspace.PanToNode(node, false);
			node.IsSelected = true;
		}

		[Function("highlight_dnd_search_result", summary: "Highlight the specified DnD node search result")]
		public DocumentView HighlightDnDSearchResult(Result _result)
		{
			if (!ReferenceEquals(_result.resource, Resource) && !ReferenceEquals(_result.subresource, Subresource))
				return null;

			if (!IsLoading)
				return HighlightSearchResult(_result);

			OnLoaded += () =>
			{
				// The handler detaches itself before doing its work, so it runs only for the first
				// load that finishes.
				OnLoaded.RemoveThis();
				HighlightSearchResult(_result);
			};

			return null;
		}

		private DocumentView HighlightSearchResult(Result _result)
		{
			// A deferred call can arrive after the workspace has been destroyed, so both states
			// are checked.
			if (Workspace == null || Workspace.Destroyed)
				return null;

			var node = Workspace.AllNodes.FirstOrDefault(_node => _node.Node.UniqueHash == _result.DnDHash);
			if (node == null)
				return null;

			Workspace.DeselectAllNodes();
			Workspace.PanToNode(node, false);
			node.IsSelected = true;

			var view = node.HighlightSearchResult(_result);
			_result.DocView = view;
			return view;
		}

		/// <summary>
		/// Covers only the nodes in RootChain, taken out of their node windows, whereas other
		/// methods here search AllNodes.
		/// </summary>
		public List<DnDNode> GetDndNodes()
		{
			return Workspace.RootChain.Nodes.Select(_nodeWin => _nodeWin.Node).ToList();
		}
		#endregion

		/// <summary>
		/// Builds a toolbox window from a saved layout: the geometry is read from the child
		/// "Window" element and applied before the window is added and its dock state restored;
		/// only then is the toolbox's own layout loaded from the whole XML node.
		/// </summary>
		private void LoadFloatingToolbox(XmlNode _xml)
		{
			if (_xml == null)
			{
				YYDebug.BreakDebugger();
				Log.WriteLine(Core.Utils.eLog.Critical, "DnD Module: load floating toolbox failed, XML is NULL");
				return;
			}

			var window = DnDWorkspaceGrid.GetNewToolboxWindow(Package);
			var toolbox = new Gadgets.Toolbox.DnDToolbox(Mode, this, null, false, true, window);
			window.AddChildGadget(toolbox, true);

			var winfo = new WindowInfo("Window");
			winfo.LoadLayout(_xml.SelectSingleNode("Window"));
			window.Top = winfo.top;
			window.Bottom = winfo.bottom;
			window.Left = winfo.left;
			window.Right = winfo.right;
			window.Width = winfo.width;
			window.Height = winfo.height;
			Package.WindowManager.AddWindow(window, false, false, -1);
			Package.RestoreDockState(window);
			toolbox.LoadLayout(_xml);
		}

		/// <summary>
		/// The order matters: the story, workspace and toolbox are added to the grid before
		/// Workspace is used, the module is registered before loading begins, and LoadModuleData
		/// runs as the load's completion callback.
		/// </summary>
		private void CreateEditor(GUIBase _guibase)
		{
			if (ApplyToExplorer == null)
				ApplyToExplorer = new ApplyToExplorer(this, Package.WindowManager);

			Package.WindowManager.SetOwner(_guibase);
			WorkspaceArea = new DnDWorkspaceGrid(this);
			WorkspaceArea.AddNewStory();
			WorkspaceArea.AddNewWorkspace(this);
			WorkspaceArea.AddNewToolbox(Mode);
			// Workspace is used right after the grid is built, so it must already be assigned at
			// this point.
			Workspace.InitDocumentReference();

			Modules.Add(this);

			DnDManager.RegisterModule(this);

			_guibase.AddChildGadget(WorkspaceArea);
			WorkspaceArea.Load(Document, false, true, LoadModuleData);

			Workspace.OnBeginDestroyed += WorkspaceBeginDestroy;
			// Destroying the workspace deactivates the module unless Dispose has already run; the
			// handler removes itself first so that it runs only once.
			Workspace.OnDestroyed += _gadget =>
			{
				Workspace.OnDestroyed.RemoveThis();

				if (m_disposed)
					return;

				PluginManager.DeactivateModule(GetType(), this);
			};

			// This static event and the focus event below are unsubscribed in Dispose;
			// CloseDnDEditor also removes the saving handler.
			IDE.OnProjectSaving += ProjectSaving;
			TabItem = _guibase as DocumentTabItem;

			WindowManager.OnFocusChange += FocusChanged;
		}

		/// <summary>
		/// When the project is saved, this stores the thumbnail size if it has changed and rewrites
		/// the toolbox cache if it is marked invalid.
		/// </summary>
		private void ProjectSaving()
		{
			if (Preferences.ShouldSaveSettings)
				Preferences.Save();

			if (Gadgets.Toolbox.DnDToolbox.CacheInvalid)
				Gadgets.Toolbox.DnDToolbox.SaveCache();
		}

		/// <summary>
		/// Runs as the workspace starts being torn down. It gives up the live preview if this
		/// editor owns it, flushes the toolbox cache, and, for a writable document with no pending
		/// update while the project stays open, saves the layout and pushes the chain back into the
		/// document.
		/// </summary>
		private void WorkspaceBeginDestroy(GUIBase _gadget)
		{
			if (m_previewmodules.ContainsKey(Resource) && ReferenceEquals(m_previewmodules[Resource], this))
				RemoveLivePreview();

			if (Gadgets.Toolbox.DnDToolbox.CacheInvalid)
				Gadgets.Toolbox.DnDToolbox.SaveCache();

			// From this point SetResourceDirty returns early, which is why the callback below
			// calls Throw_Change directly.
			IsClosing = true;

			if (!IDE.ProjectClosing && !Document.IsReadOnly && !Workspace.HasPendingUpdate)
			{
				Workspace.DoSaveLayout();

				Workspace.ChainRef.Update(Workspace, () =>
				{
					(Subresource ?? Resource).Throw_Change("dnd", null, true);
					Workspace.BroadcastDocument(false);
				});
			}

			Workspace.OnBeginDestroyed.RemoveThis();
		}

		/// <summary>
		/// Works out whether this editor has just gained focus (wasStale) or kept it (wasActive).
		/// Focus counts only when this tab is pressed and the active gadget's parent chain reaches
		/// the tab control, the workspace or the grid. A null active gadget leaves HasFocus
		/// unchanged. For example, clicking into the workspace of the pressed tab while unfocused
		/// sets wasStale.
		/// </summary>
		private void FocusChanged(GUIBase _activegadget, GUIBase _activewindow)
		{
			var wasStale = false;
			var wasActive = HasFocus;

			if (_activegadget != null)
			{
				var gadget = _activegadget.parent;
				var tabCtrl = TabItem.TabControlGadget;

				if (TabItem.Pressed)
				{
					wasActive = false;

					while (gadget != null)
					{
						if (ReferenceEquals(gadget, tabCtrl) || ReferenceEquals(gadget, Workspace) || ReferenceEquals(gadget, WorkspaceArea))
						{
							wasStale = !HasFocus;
							wasActive = !wasStale;
							break;
						}

						gadget = gadget.parent;
					}
				}
				else
					wasActive = false;
			}

			if (wasStale)
			{
				// If another editor of the same resource currently feeds the live preview, this
				// editor takes it over and pushes its nodes as it gains focus.
				if (!HasFocus && m_previewmodules.ContainsKey(Resource) && !ReferenceEquals(m_previewmodules[Resource], this))
					UpdateLivePreview();

				HasFocus = true;
			}
			else if (!wasActive)
				HasFocus = false;

			if (HasFocus && !(_activegadget is IDocumentViewer)) // so undo doesn't droput to lower context when using code editor
				UndoManager.SetContext(this);
		}

		/// <summary>
		/// Builds the right-click menu for one editor. Entries that edit the graph are inactive for
		/// read-only documents, and entries that act on a selection are inactive when nothing is
		/// selected. Entries with ThrowCommandToOwner send a CMD_ string; the others call module
		/// methods directly.
		/// </summary>
		public static ContextMenu CreateContextMenu(DnDModule _module)
		{
			var menu = new ContextMenu();
			var cut = menu.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_Cut");
			cut.Active = !_module.Document.IsReadOnly;
			cut.ThrowCommandToOwner = true;
			cut.ClickCommand = CMD_CUT;

			var copy = menu.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_Copy");
			copy.ThrowCommandToOwner = true;
			copy.ClickCommand = CMD_COPY;

			var paste = menu.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_Paste");
			paste.Active = !_module.Document.IsReadOnly && _module.Workspace.HasCopyBuffer;
			paste.ThrowCommandToOwner = true;
			paste.ClickCommand = CMD_PASTE;
			menu.AddSeparator();

			var addcomment = menu.AddLocalisedEntry("GMLVisualModule_AddComment");
			addcomment.ThrowCommandToOwner = true;
			addcomment.Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes.Count != 0;
			addcomment.ClickCommand = CMD_COMMENT;

			// The label becomes plural when more than one node is selected.
			var removecomment = menu.AddLocalisedEntry(_module.Workspace.SelectedNodes.Count > 1 ? "GMLVisualModule_RemoveComments" : "GMLVisualModule_RemoveComment");
			removecomment.ThrowCommandToOwner = true;
			removecomment.Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes.Count != 0;
			removecomment.ClickCommand = CMD_COMMENT_REMOVE;

			menu.AddSeparator();

			var disable = menu.AddLocalisedEntry("GMLVisualModule_DisableNode");
			disable.Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes.Any(_n => !_n.Node.DisableOutput);
			disable.ThrowCommandToOwner = true;
			disable.ClickCommand = CMD_DISABLE;

			var enable = menu.AddLocalisedEntry("GMLVisualModule_EnableNode");
			enable.Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes.Any(_n => _n.Node.DisableOutput);
			enable.ThrowCommandToOwner = true;
			enable.ClickCommand = CMD_ENABLE;

			var breakpoints = menu.AddLocalisedEntry("GMLVisualModule_ToggleBreakpoint", string.Empty, "F9", _module.ToggleBreakpoints);
			var clearbreaks = menu.AddLocalisedEntry("GMLVisualModule_DeleteAllBreakpoints", string.Empty, string.Empty, _module.DeleteAllBreakpoints);

			// With an empty selection this also disables Delete All Breakpoints, even though that
			// action ignores the selection; Enable is already inactive in this case because Any
			// over an empty set is false.
			if (!_module.Workspace.SelectedNodes.Any())
			{
				cut.Active = false;
				copy.Active = false;
				breakpoints.Active = false;
				clearbreaks.Active = false;
				disable.Active = false;
			}

			menu.AddSeparator();

			menu.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_CollapseAll", _module.CollapseAll);
			menu.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_ExpandAll", _module.ExpandAll);
			menu.AddSeparator();

			menu.AddLocalisedEntry("GMLVisualModule_DeleteNode", _module.RemoveSelected).Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes != null && _module.Workspace.SelectedNodes.Any();
			menu.AddSeparator();

			menu.AddLocalisedEntry("GMLVisualModule_ResetLayout", () => ResetLayout(_module)).Active = !_module.Document.IsReadOnly;
			menu.AddSeparator();

			menu.AddLocalisedEntry("GMLVisualEditor_CMenu_Preview", _module.LivePreview);

			menu.AddLocalisedEntry("GMLVisualModule_ConvertToScript", () => ConvertDnDToScript(_module)).Active = !_module.Document.IsReadOnly;

			// The window submenu is added only when the editor is hosted in a DocumentTabItem.
			if (_module.TabItem != null)
			{
				menu.AddSeparator();

				var windowMenu = menu.AddLocalisedSubMenu("GMLVisualModule_Window");
				_module.TabItem.AddMenuOptions(windowMenu);
				_module.TabItem.AddContextMenuOptions(windowMenu);
			}
			
			if (IDE.CurrentUser.InternalDeveloper)
			{
				menu.AddSeparator();
				menu.AddEntry("Get Manual Images (Internal Dev)", _module.GetManualImages).Active = !_module.Document.IsReadOnly;
			}

			return menu;
		}

		/// <summary>
		/// Shows a save dialog, strips the extension from the chosen file to get a directory (for
		/// example "out/images.temp" becomes "out/images") and creates it if missing. It then adds
		/// one node window per action in every library section for this Mode, waits two post-render
		/// frames, and writes each node's texture as its lowercase qualified name with ".png",
		/// removing the node once it is written.
		/// </summary>
		private void GetManualImages()
		{
			IList<DnDNodeWindow> windows = new List<DnDNodeWindow>();
			
			var fd = FileSystem.SaveFileDialog();
			fd.Filters = new List<Tuple<string, string>>(1);
			fd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Directory"), "*.temp"));

			fd.ShowDialog(new FileOpCompleteCallback((_result, _userData) =>
			{
				var path = (string)_result;
				path = RalvoVel.Combine(RalvoVel.GetDirectoryName(path), RalvoVel.GetFileNameWithoutExtension(path));
				if (FileSystem.DirectoryExists(path).wait() != FileError.OK)
					FileSystem.CreateDirectory(path).wait();
				
				foreach (var library in DnDManager.GetLibraries(Mode))
				{
					foreach (var section in library.Sections)
					{
						foreach (var action in section.Actions)
						{
							DnDNode node;
							// Actions whose node cannot be created are logged and skipped, so the
							// image set can have fewer files than there are actions.
							if (!DnDNode.CreateNew(action.QualifiedName, null, out node))
							{
								Core.Utils.Log.WriteLine(Core.Utils.eLog.Developer, "Failed to get manual image for node " + action.QualifiedName);
							} else
							{
								var window = new DnDNodeWindow(node, this);
								window.OnPostClientRender += window.Window_OnPostRender;
								Workspace.RootChain.AddNode(window, -1, false);
								windows.Add(window);
							}
						}
					}
				}

				// The first post-render handler only registers a second one, so the textures are
				// read on the frame after the nodes were first drawn.
				WindowManager.OnPostRender += delegate(int _frame, TimeSpan _elapsed)
				{
					WindowManager.OnPostRender.RemoveThis();
					WindowManager.OnPostRender += delegate(int _nextFrame, TimeSpan _nextElapsed)
					{
						WindowManager.OnPostRender.RemoveThis();
						foreach (var window in windows)
						{
							var texture = window.GetTexture();
							var image = new TelvoTia(texture.width, texture.height, texture.GetActualTexture().GetPixelsToArray());
							FileSystem.WriteBinary(RalvoVel.Combine(path, window.Node.QualifiedName.ToLower() + ".png"), image.GetBinaryFile()).wait();
							texture.Dispose();
							Workspace.RootChain.RemoveNode(window);
						}
						
						var mdlg = MessageDialog.ShowSuccess("Dialog_Success");
						if (mdlg != null)
						{
							mdlg.MessageLabel.Caption = "In the beginning the Universe was created. This has made a lot of people very angry and been widely regarded as a bad move.";
						}
					};
				};
			}));
		}
		
		/// <summary>
		/// Acts only on nodes in RootChain.
		/// </summary>
		private void CollapseAll()
		{
			foreach (var node in Workspace.RootChain.Nodes)
			{
				node.TitleBar.SetCollapsed(true);
			}
		}

		private void ExpandAll()
		{
			foreach (var node in Workspace.RootChain.Nodes)
			{
				node.TitleBar.SetCollapsed(false);
			}
		}

		/// <summary>
		/// Records the selected nodes' hashes before the reload, because the reload builds new node
		/// windows; afterwards it reselects by hash and pans to the first selected node, or to the
		/// first node when nothing had been selected.
		/// </summary>
		public static void ResetLayout(DnDModule _module)
		{
			var hashes = _module.Workspace.SelectedNodes?.Select(_n => _n.Node.UniqueHash).ToArray();

			// This runs before the reload, while IsLoading is still false; during loading
			// SetResourceDirty does nothing.
			_module.SetResourceDirty();
			DnDManager.UpdateDocumentLayout(_module.Document);

			_module.WorkspaceArea.Load(_module.Document, true, false, () =>
			{
				if ((hashes?.Any() ?? false))
				{
					_module.Workspace.SelectNodes(hashes);
					_module.Workspace.PanToNode(_module.Workspace.SelectedNodes[0], false);
				}
				else if (_module.Workspace.AllNodes.Any())
					_module.Workspace.PanToNode(_module.Workspace.AllNodes[0], false);
			});
		}

		/// <summary>
		/// After the user confirms (an automatic choice can come from the ConfirmConvertDnD
		/// preference key), this closes any preview the editor owns, pushes the chain into the
		/// document, and converts the document with file watching ignored for the resource. It then
		/// clears the resource's DnD flag, closes the old tabs and reopens the document in this
		/// editor's window or another editor window.
		/// </summary>
		private static void ConvertDnDToScript(DnDModule _module)
		{
			ConfirmDialog.ShowDialog("OKCancelDialog", result =>
			{
				if (result == ConfirmDialog.eResult.Ok)
				{
					if (m_previewmodules.ContainsKey(_module.Resource) && ReferenceEquals(m_previewmodules[_module.Resource], _module))
						Command.execute("close_dnd_preview", _module.Resource);
					_module.Workspace.ChainRef.Update(_module.Workspace, () =>
					{
						var project = _module.Resource.project;

						project.Watcher.IgnoreResource(_module.Resource);
						DnDManager.ConvertDocument(_module.Document.DocumentFile, eDnDConversionFlags.Yyfilter, converted =>
						{
							ResourcesHelper.SetDnD(_module.Resource, _module.Subresource, false);

							var oldDocFile = _module.Document.DocumentFile;
							DocumentTabItem.CloseTabs(oldDocFile, _any =>
							{
								var found = false;
								DocumentWindow window = null;
								// The reopening prefers the DocumentWindow that held this tab, and
								// falls back to finding or creating an editor window in the
								// current workspace.
								if (_module.TabItem != null && _module.TabItem.TabControlGadget != null)
									window = _module.TabItem.TabControlGadget.GetParentWindow() as DocumentWindow;

								if (window == null)
									window = DocumentWindow.FindOrCreateEditorWindow(out found, _module.Package.WindowManager.CurrentWorkspace, false, false);

								if (window != null)
									window.OpenDocumentTab(_module.Resource, _module.Subresource, _module.Document.DocumentFile, -1, false, false);
							});

							project.Watcher.UnignoreResource(_module.Resource);
							FileIO.RequestProjectSave();
						}, true, false, false);
					});
				}
			}, "GMLVisualConvert_Warning", "GMLVisualConvert_WarningTitle", "cloud.Languages.GMLVisual.Convert DnD Confirm");
		}
		
		/// <summary>
		/// The extension is matched with an exact string switch, so ".fsh" and ".vsh" select Shader
		/// and anything else, including ".FSH", selects Normal.
		/// </summary>
		private static eDnDMode GetDnDMode(DocumentRef _document)
		{
			var ext = Core.Utils.RalvoVel.GetExtension(_document.DocumentFile);
			switch (ext)
			{
				case ".fsh":
				case ".vsh":
					return eDnDMode.Shader;
			}
			return eDnDMode.Normal;
		}

		/// <summary>
		/// Does nothing while loading or closing, so rebuilding nodes or saving during teardown
		/// does not mark the resource as changed; otherwise it throws the "dnd" change on the
		/// subresource if there is one, else on the resource.
		/// </summary>
		public void SetResourceDirty()
		{
			if (IsClosing || IsLoading)
				return;

			if (Subresource == null)
				Resource.Throw_Change("dnd", null, true);
			else
				Subresource.Throw_Change("dnd", null, true);
		}

		/// <summary>
		/// Claims preview ownership for this resource, opens the preview with the root chain's
		/// nodes and the tab's parent window, and then saves the updated preview list.
		/// </summary>
		private void LivePreview()
		{
			m_previewmodules[Resource] = this;
			// TabItem is used without a null check, so this needs the editor to be hosted in a
			// DocumentTabItem.
			Command.execute("open_dnd_preview", Resource, Document, Workspace.RootChain.Nodes.Select(_n => _n.Node).ToList(), TabItem.GetParentWindow());

			SaveModuleData();
		}

		[Function("dnd_preview_closed", summary: "Live D&D preview closed")]
		public void LivePreviewClosed(ResourceBase _resource)
		{
			// Ignores notices for other resources, and notices for this resource when another
			// editor owns the preview.
			if (!ReferenceEquals(Resource, _resource))
				return;

			if (!m_previewmodules.ContainsKey(Resource) || !ReferenceEquals(m_previewmodules[Resource], this))
				return;

			RemoveLivePreview();
		}

		private void RemoveLivePreview()
		{
			m_previewmodules.Remove(Resource);
			SaveModuleData();
		}

		/// <summary>
		/// Does nothing unless some editor already has a preview for this resource; it then takes
		/// ownership and sends this editor's current root chain nodes.
		/// </summary>
		public void UpdateLivePreview()
		{
			if (!m_previewmodules.ContainsKey(Resource))
				return;

			m_previewmodules[Resource] = this;
			Command.execute("update_dnd_preview", Resource, Document, Workspace.RootChain.Nodes.Select(_n => _n.Node).ToList());
		}

		/// <summary>
		/// Records one Preview element holding the document path for each open preview, across all
		/// editors, in the project layout data for this type.
		/// </summary>
		private static void SaveModuleData()
		{
			if (m_isProjectClosing)
				return;

			var xml = new XmlDocument();
			var root = xml.CreateElement("LivePreviews");
			xml.AppendChild(root);

			foreach (var item in m_previewmodules)
			{
				var el = xml.CreateElement("Preview");
				el.SetAttribute("Document", item.Value.Document.DocumentFile);
				root.AppendChild(el);
			}

			ProjectLayout.RegisterModuleData(typeof(DnDModule), xml);
		}

		/// <summary>
		/// Called when loading completes. If the saved layout lists this editor's document, the
		/// preview is reopened after the next layout pass; the scan stops at the first match.
		/// </summary>
		private void LoadModuleData()
		{
			var root = ProjectLayout.RetrieveModuleData(typeof(DnDModule));
			if (root != null)
			{
				foreach (XmlElement child in root.ChildNodes)
				{
					var atr = child.Attributes["Document"];
					if (atr != null)
					{
						var document = atr.Value;
						if (Document.DocumentFile == document)
						{
							// wait until the layout system has finished, so if we want to downdock we don't
							// mess the layout system up
							WindowManager.OnPostLayout += () =>
							{
								WindowManager.OnPostLayout.RemoveThis();
								LivePreview();
							};
							return;
						}
					}
				}
			}
		}

		[Function("before_close_dnd_editor", "before_close_project_layout", "Save DnD live preview state", "function")]
		public void RequestCloseLayout()
		{
			SaveModuleData();
		}

		[Function("close_dnd_editor", "close_project_layout", "Close DnD editor", "function")]
		public void CloseDnDEditor()
		{
			// Flushes the toolbox cache and stops saving on project saves; the flag it sets blocks
			// SaveModuleData during the teardown that follows, so RemoveLivePreview calls do not
			// erase the list RequestCloseLayout has just saved.
			if (Gadgets.Toolbox.DnDToolbox.CacheInvalid)
				Gadgets.Toolbox.DnDToolbox.SaveCache();

			IDE.OnProjectSaving -= ProjectSaving;
			m_isProjectClosing = true;
		}

		#region Command Handlers

		[Function("dnd_editor_comment", summary: "add a new comment")]
		public void AddNewComment()
		{
			// Edits made during a document load are ignored by this and the other handlers that
			// check IsLoading.
			if (IsLoading)
				return;

			// Opens the new comment for editing at once when AddComment returns one.
			var comment = Workspace.AddComment(null);
			comment?.EditComment();
		}

		[Function("dnd_editor_comment_remove", summary: "remove a new comment")]
		public void RemoveComment()
		{
			if (IsLoading)
				return;

			Workspace.RemoveSelectedComments();
		}

		[Function("pan_area_zoomin", summary: "zoom in pan area"), InputDefault("CTRL+Equals", "Zoom In")]
		public void PanAreaZoomIn()
		{
			if (IsLoading)
				return;

			if (Workspace != null)
				Workspace.ZoomIn();
		}

		[Function("pan_area_zoomout", summary: "zoom out pan area"), InputDefault("CTRL+Minus", "Zoom Out")]
		public void PanAreaZoomOut()
		{
			if (IsLoading)
				return;

			if (Workspace != null)
				Workspace.ZoomOut();
		}

		[Function("pan_area_reset", summary: "zoom reset pan area"), InputDefault("CTRL+Enter", "Zoom Reset")]
		public void PanAreaZoomReset()
		{
			if (IsLoading)
				return;

			if (Workspace != null)
				Workspace.ZoomReset();
		}

		[Function("dnd_editor_disable", summary: "Set disabled state on selected nodes"), InputDefault("CTRL+K", "", IsUnlisted = true)]
		public void DisableSelectedNodes()
		{
			if (IsLoading)
				return;

			// Only selected nodes that are not already disabled are changed; unselected nodes are
			// left alone.
			foreach (var node in Workspace.AllNodes)
			{
				if (node.IsSelected && !node.Node.DisableOutput)
				{
					node.Node.DisableOutput = true;
				}
			}
		}

		[Function("dnd_editor_enable", summary: "Clear disabled state on selected nodes"), InputDefault("CTRL+SHIFT+K", "", IsUnlisted = true)]
		public void EnableSelectedNodes()
		{
			if (IsLoading)
				return;

			foreach (var node in Workspace.AllNodes)
			{
				if (node.IsSelected && node.Node.DisableOutput)
				{
					node.Node.DisableOutput = false;
				}
			}
		}

		/// <summary>
		/// Flips the flag on every selected node independently, so a mixed selection stays mixed,
		/// with each node inverted.
		/// </summary>
		[Function("dnd_editor_toggle_breakpoints", summary: "Toggle breakpoints on last selected node"), InputDefault("F9", "", IsUnlisted = true)]
		public void ToggleBreakpoints()
		{
			if (IsLoading)
				return;

			foreach (var node in Workspace.AllNodes)
			{
				if (node.IsSelected)
				{
					node.Node.HasBreakpoint = !node.Node.HasBreakpoint;
				}
			}
		}

		/// <summary>
		/// Clears the flag on every node regardless of the selection, and unlike the other handlers
		/// it runs even while loading.
		/// </summary>
		public void DeleteAllBreakpoints()
		{
			foreach (var node in Workspace.AllNodes)
			{
				node.Node.HasBreakpoint = false;
			}
		}

		[Function("cancel_node_action", summary: "Cancel the current action"), InputDefault("Escape", "Cancel", IsUnlisted = true)]
		public void CancelCurrentAction()
		{
			// Escape first clears a focused toolbox search; only when the search bar does not have
			// focus does it cancel a node reorder.
			if (WorkspaceArea.m_toolbox.SearchBar.HasFocus)
				WorkspaceArea.m_toolbox.Search(string.Empty);
			else
				Workspace.CancelNodeReorder();
		}

		[Function("dnd_editor_remove_selected", summary: "Remove all selected nodes"), InputDefault("Delete", "Delete", IsUnlisted = true)]
		public void RemoveSelected()
		{
			// Does nothing while loading, on read-only documents, or when the selection is null or
			// empty; RemoveSelected2 routes BackSpace through the same checks.
			if (IsLoading || Document.IsReadOnly || Workspace.SelectedNodes == null || !Workspace.SelectedNodes.Any())
				return;

			Workspace.RemoveSelected();
		}

		[Function("dnd_editor_remove_selected_backspace", summary: "Remove all selected nodes"), InputDefault("BackSpace", "", IsUnlisted = true)]
		public void RemoveSelected2()
		{
			RemoveSelected();
		}

		[Function("dnd_editor_select_all", summary: "Select all nodes"), InputDefault("CTRL+A", "Select All", IsUnlisted = true)]
		public void SelectAll()
		{
			if (IsLoading) return;

			Workspace.SelectAllNodes();
		}

		[Function("dnd_editor_cut", summary: "Cut all selected nodes"), InputDefault("CTRL+X", "Cut", IsUnlisted = true)]
		public void CutSelected()
		{
			if (IsLoading || Document.IsReadOnly)
				return;

			Workspace.CutSelectedNodes();
		}

		[Function("dnd_editor_cut_win", summary: "Cut all selected nodes"), InputDefault("SHIFT+Delete", "", IsUnlisted = true)]
		public void CutSelected_Win()
		{
			if (global::Core.CoreOS.System.Platform.OSType != global::Core.CoreOS.OSType.Windows)
				CutSelected();
		}

		[Function("dnd_editor_copy", summary: "Copy all selected nodes"), InputDefault("CTRL+C", "Copy", IsUnlisted = true)]
		public void CopySelectedNodes()
		{
			if (IsLoading)
				return;

			Workspace.CopySelectedNodes();
		}

		[Function("dnd_editor_copy_win", summary: "Copy all selected nodes"), InputDefault("CTRL+Insert", "", IsUnlisted = true)]
		public void CopySelectedNodes_Win()
		{
			if (global::Core.CoreOS.System.Platform.OSType != global::Core.CoreOS.OSType.Windows)
				CopySelectedNodes();
		}

		[Function("dnd_editor_paste", summary: "Paste all nodes"), InputDefault("CTRL+V", "Paste", IsUnlisted = true)]
		public void PasteNodes()
		{
			if (IsLoading || Document.IsReadOnly)
				return;

			Workspace.PasteNodes(this);
		}

		[Function("dnd_editor_paste_win", summary: "Paste all nodes"), InputDefault("SHIFT+Insert", "", IsUnlisted = true)]
		public void PasteNodes_Win()
		{
			if (global::Core.CoreOS.System.Platform.OSType != OSType.Windows)
				PasteNodes();
		}

		[Function("dnd_editor_panto", summary: "Pan to the specified node"), InputDefault("CTRL+P", "", IsUnlisted = true)]
		public void PanToNode()
		{
			if (IsLoading)
				return;

			// Pans to the first entry of SelectedNodes; an empty or null selection does nothing.
			if (Workspace.SelectedNodes == null || Workspace.SelectedNodes.Count == 0)
				return;
			Workspace.PanToNode(Workspace.SelectedNodes[0], false);
		}

		#endregion

		#region IDispose

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Repeat calls return at once. The flag is set before anything else, so that if destroying
		/// the grid raises the workspace's OnDestroyed handler, that handler returns instead of
		/// deactivating the module a second time.
		/// </summary>
		protected virtual void Dispose(bool _alsoManaged)
		{
			if (m_disposed)
				return;
			m_disposed = true;

			if (_alsoManaged)
			{
				IDE.OnProjectSaving -= ProjectSaving;
				WindowManager.OnFocusChange -= FocusChanged;
				Modules.Remove(this);

				if (WorkspaceArea != null)
				{
					if (!WorkspaceArea.Destroyed)
						WorkspaceArea.Destroy();
				}
				// Drops any handlers still waiting for a load that will never finish.
				OnLoaded = null;
			}
		}

		#endregion

		/// <summary>
		/// Registers the preferences type and loads it, converting the stored thumbnail sizes from
		/// DPI pixels to screen pixels; at a factor of 2.0 a stored size of 32 becomes 64. A change
		/// to any GMLVisual or comment style key loads a fresh object in place of the old one and
		/// notifies listeners, while a change to the softness key only updates ChainSoftness.
		/// </summary>
		public static void PluginInitialised()
		{
			PreferencesManager.Register(typeof(DnDPreferences));
			Preferences = PreferencesManager.Get<DnDPreferences>();
			Preferences.MaxActionSize = (int)(Preferences.MaxActionSize * GUILayout.DPIPixelToScreenConversion);
			Preferences.MinActionSize = (int)(Preferences.MinActionSize * GUILayout.DPIPixelToScreenConversion);
			Preferences.ActionSize = (int)(Preferences.ActionSize * GUILayout.DPIPixelToScreenConversion);
			DnDPreferences.ActualActionSize = Preferences.ActionSize;

			PreferencesManager.OnChange += _settings =>
			{
				if (_settings.Any(_s => _s.StartsWith("cloud.Languages.GMLVisual") || _s.StartsWith(DnDPreferences.CommentStylePref)))
				{
					Preferences = PreferencesManager.Get<DnDPreferences>();
					Preferences.MaxActionSize = (int)(Preferences.MaxActionSize * GUILayout.DPIPixelToScreenConversion);
					Preferences.MinActionSize = (int)(Preferences.MinActionSize * GUILayout.DPIPixelToScreenConversion);
					// Here the action size is rounded up, so a factor of 1.5 on 25 gives 38 rather
					// than the 37 produced by the cast used at startup.
					Preferences.ActionSize = (int)Math.Ceiling(Preferences.ActionSize * GUILayout.DPIPixelToScreenConversion);
					DnDPreferences.ActualActionSize = Preferences.ActionSize;

					if (OnPreferencesChanged != null)
						OnPreferencesChanged.Throw(Preferences);
				} else if (_settings.Any(_s => _s == "cloud.General Settings.Workspace.Chain Rendering Softness"))
				{
					Preferences.ChainSoftness = PreferencesManager.Get<int>("cloud.General Settings.Workspace.Chain Rendering Softness");
				}
			};
		}
	}
}
