/*
 * Runs one tile-set editor: a main window bound to a GMTileSet plus four optional sub-windows
 * (properties, brush builder, animation, auto-tiling). Each sub-window opens on demand from a
 * button, shortcut, command or bookmark, is linked into the main window's workspace chain, and is
 * reused until it starts closing. Initialise picks how to start from its first parameter: a saved
 * layout node, a bookmark, or a list of tile sets. The static OpenTileSets table maps each edited
 * tile set to its module and main window, so repeat requests focus the existing editor instead of
 * building a second. Enlarging the tile width or height is checked against every room's tile
 * layers and, when a room is affected, confirmed in a dialog before the undoable change is
 * applied. Closing the main window unregisters its shortcuts, drops its table entry and
 * deactivates the module.
 */
#pragma warning disable 169 
/* Standard Libs */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/* CorePlugin Attributes */
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Plugins.TileSetEditor.RoomEditing;

namespace SolbeTec.Plugins.TileSetEditor
{
    /// <summary>
    /// One instance edits at most one tile set in one main window at a time. Its fields hold that
    /// window, the four sub-windows, the buttons that open them and the gadgets found inside them,
    /// and each sub-window field is set back to null when that window begins closing. The static
    /// members (the open-tile-set table, the settings and the tile-map undo helpers) are shared by
    /// every instance.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Tileset Editor", "Allows creation and editing of tilesets")]
    public class TileSetEditorModule : IProvideIDE, IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext, IResourceEditor
    {
        internal const string ToolKeyboardShortcut = "tileset_editor_tools_keyboard_shortcut";

        private ModulePackage m_ide;
        private SolbeTec.Utils.IBookmarkManager BookmarkManager => IDE.BookmarkManager;

        /// <summary>
        /// Main window built from the "TileSetEditor" layout. It is assigned in CreateEditorWindow
        /// and cleared in TileSetWindow_Close, so null here means no editor is showing.
        /// </summary>
        private Window m_editorWindow;
        private GMTileSet m_tileSet;
        private TileSetEditor_MacroPage m_macroPage;
        private TileSetEditor_Animations m_animations;
        private TileSetEditor_TileEditing_AnimationLibrary m_animationLibrary;
        private TileSetEditor_AutoTiling m_autotiles;
        private TileSetEditor_TileEditing_AutoTileLibrary m_autotileLibrary;
        private TextBox m_nameTextBox;
        private Window m_propertiesWindow;
        private Window m_brushBuilderWindow;
        private Window m_animationWindow;
        private Window m_autotileWindow;
        private Button m_propertiesButton;
        private Button m_brushBuilderButton;
        private Button m_animationButton;
        private Button m_autotileButton;
        private ComboBox m_comboTextureGroups;
        
        /// <summary>
        /// Pending tile-size confirmation dialogs, one per dimension. CheckTileSizeResult receives
        /// both by reference, so opening one closes the other. Closing or destroying the properties
        /// window closes both.
        /// </summary>
        private ConfirmDialog m_tileSizeConfirmWidth;
        private ConfirmDialog m_tileSizeConfirmHeight;

        /// <summary>
        /// A new tool is created by each CreateEditorWindow call and handed to the brush builder's
        /// macro page and brush settings. Those gadgets and the selection commands below therefore
        /// act on the same instance. It is null until the first editor window is created, which is
        /// why the commands test it.
        /// </summary>
        protected TileSetEditor_TileEditingTool EditingTool;

        /// <summary>
        /// Shared by all instances; maps a tile set to the module editing it and that module's main
        /// window. Entries are added at the end of CreateEditorWindow and removed in
        /// TileSetWindow_Close by matching the window. Initialise and GetBookmark look here first,
        /// so a second request for the same tile set reuses the existing editor.
        /// </summary>
        private static Dictionary<GMTileSet, KeyValuePair<TileSetEditorModule, Window>> OpenTileSets = new Dictionary<GMTileSet, KeyValuePair<TileSetEditorModule, Window>>();

        public ModulePackage IDEPackage
        {
            get { return m_ide; }
        }

        public SolbeTec.GUI.Gadgets.Window EditorWindow { get { return m_editorWindow; } }

        public ModulePackage Package { get { return m_ide; } }

        /// <summary>
        /// Returns a one-element array holding the current tile set. That element is null before a
        /// window is created or after it has closed.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new GMTileSet[] { TileSet };
        }

        public string OpenCommand => "open_tileset_editor";

        public GMTileSet TileSet
        {
            get
            {
                return m_tileSet;
            }
            // Moves the change and delete subscriptions from the old tile set to the new one, so
            // this module watches at most one tile set. The main window is unbound and then
            // rebound so its gadgets follow the new value; a null value leaves it unbound.
            // UpdateWindowTitle ignores the call while the window or tile set is null.
            set
            {
                if (m_tileSet != null)
                {
                    m_tileSet.StopWatchingForChange(TileSet_Changed);
                    m_tileSet.OnDeleted -= TileSet_Deleted;
                }
                m_tileSet = value;
                if (m_tileSet != null)
                {
                    m_tileSet.StartWatchingForChange(TileSet_Changed);
                    m_tileSet.OnDeleted += TileSet_Deleted;
                }
                if (m_editorWindow != null)
                {
                    m_editorWindow.UnbindModelObject();
                    if (m_tileSet != null)
                    {
                        m_editorWindow.BindModelObject(m_tileSet);
                    }
                }
                UpdateWindowTitle();
            }
        }

        /// <summary>
        /// Loaded in PluginInitialised and reloaded by OnPrefsChange. Because it is static, every
        /// open editor reads the same settings object.
        /// </summary>
        public static TileSetEditor_Settings TileSetEditorSettings { get; private set; }

        /// <summary>
        /// m_macroPage is set only while the brush builder window is open and is cleared as it
        /// starts closing, so brush updates that arrive while it is closed are dropped.
        /// </summary>
        public void UpdateBrush(SolbeTec.Resources.TileBrush _brush)
        {
            if (m_macroPage != null)
                m_macroPage.UpdateBrush(_brush);
        }

        /// <summary>
        /// Called through ProjectLayout.RegisterForSave to write one TileSetEditor element under
        /// the layout node. The element holds the tile set name, a "true"/"false" flag for each
        /// sub-window that is open right now and, when the main window belongs to a workspace
        /// chain, that chain's layout as a child. LoadProjectLayout and CreateEditorWindow read
        /// back these same attribute names.
        /// </summary>
        private void SaveProjectLayout( XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            XmlElement node = _xmlDoc.CreateElement("TileSetEditor");
            _layoutNode.AppendChild(node);

            // The tile set is saved by name, and restoring looks it up by that name through
            // RetrieveResourceByName.
            node.SetAttribute("tilesetId", TileSet.name);
            node.SetAttribute("properties", m_propertiesWindow != null ? "true" : "false");
            node.SetAttribute("brushbuilder", m_brushBuilderWindow != null ? "true" : "false");
            node.SetAttribute("animation", m_animationWindow != null ? "true" : "false");
            node.SetAttribute("autotile", m_autotileWindow != null ? "true" : "false");
            WorkspaceChain parent = m_ide.WindowManager.FindParentChain(m_editorWindow);
            if (parent != null) {
                new SolbeTec.User.UserPrefs.WorkspaceChainInfo(parent, "WorkspaceChain").SaveLayout(_xmlDoc, node);
            }
        }

        /// <summary>
        /// Restores an editor from a node written by SaveProjectLayout. The workspace is captured
        /// before the deferred call, so the window goes to the workspace that was current when the
        /// restore was requested. The name lookup waits until the whole layout restore completes.
        /// If no GMTileSet has that name, the module deactivates itself instead of opening an empty
        /// editor.
        /// </summary>
        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            string tileSetName = _xmlNode.Attributes["tilesetId"]?.Value;
            

            TabItem workspace = m_ide.WindowManager.CurrentWorkspace;

            SolbeTec.IDE.OnCompleteLayoutRestoreDo( () =>
            {

                GMTileSet tileSet = ResourcesHelper.RetrieveResourceByName(tileSetName) as GMTileSet;
                if (tileSet != null)
                {
                    CreateEditorWindow(tileSet, workspace , _xmlNode);
                }
                else
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                }
            } );
        }

        /// <summary>
        /// Destroy handler for the main window; it uses the same cleanup as the close-begin
        /// handler.
        /// </summary>
        private void TileSetWindow_Destroyed(GUIBase _sender)
        {
            TileSetWindow_Close();
        }

        /// <summary>
        /// Tears the editor down. The destroy subscription is removed first, so when this runs at
        /// close begin the later destroy of the same window does not repeat the cleanup. The
        /// shortcuts are unregistered and replaced by an empty list, so a second call unregisters
        /// nothing. Setting TileSet to null detaches the change and delete watchers before the
        /// module is deactivated.
        /// </summary>
        private void TileSetWindow_Close()
        {
            if (m_editorWindow != null)
            {
                m_editorWindow.OnDestroyed.Remove(TileSetWindow_Destroyed);
            }
            // The loop breaks right after Remove because changing a Dictionary while enumerating
            // it makes the next MoveNext throw.
            foreach (KeyValuePair<GMTileSet, KeyValuePair<TileSetEditorModule, Window>> kvp in OpenTileSets)
            {
                if (kvp.Value.Value == m_editorWindow)
                {
                    OpenTileSets.Remove(kvp.Key);
                    break;
                }
            }
            if (ModuleShortcuts != null)
            {
                RemoveShortcuts(ModuleShortcuts);
                ModuleShortcuts = new List<SolbeTec.KeyboardShortcuts.Shortcut>();
            }
            TileSet = null;
            m_editorWindow = null;
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Change callback added by the TileSet setter. It reacts to two property names only, and
        /// only while the main window exists: a rename refreshes the title, and a texture-group
        /// change rebuilds the combo so its displayed item follows the model.
        /// </summary>
        private void TileSet_Changed(object _sender, string _property)
        {
            if (_sender != null && _sender == TileSet)
            {
                if (m_editorWindow != null)
                {
                    if (_property == "name")
                    {
                        UpdateWindowTitle();
                    }
                    else if (_property == "textureGroupId")
                    {
                        UpdateTextureGroups();
                    }
                }
            }
        }

        /// <summary>
        /// TileSet is cleared before the close. The close path's own TileSet = null then finds no
        /// subscriptions left to remove, and the window closes with the Cancel reason.
        /// </summary>
        private void TileSet_Deleted(object _sender)
        {
            if (_sender == TileSet)
            {
                TileSet = null;
                m_editorWindow.Close(SolbeTec.GUI.Gadgets.eWindowCloseReason.Cancel);
            }
        }

        /// <summary>
        /// The title text is localised, so only its argument list is replaced; the tile set name
        /// becomes the single argument.
        /// </summary>
        private void UpdateWindowTitle()
        {
            if (m_editorWindow != null && TileSet != null)
            {
                m_editorWindow.WindowTitleBar.LocalisationArguments = new string[] { TileSet.name };
            }
        }

        /// <summary>
        /// Builds the main window for a tile set in one of three contexts. With a saved layout node
        /// it restores the workspace chain and reopens exactly the flagged sub-windows. With a
        /// bookmark it shows the bookmarked window. With neither it optionally opens properties,
        /// then focuses and pans to the main window. Callers must check OpenTileSets first, because
        /// the Dictionary.Add at the end throws if the tile set already has an editor.
        /// </summary>
        private Window CreateEditorWindow(GMTileSet _resource, TabItem _workspace, XmlNode _xmlNode = null, TileSetBookmark _bookmark = null, bool _openPropertiesWindow = true)
        {
            // A new tool is made per window; a brush builder opened later picks up this instance
            // through the EditingTool field.
            EditingTool = new TileSetEditor_TileEditingTool(this);
            List<IGadget> windows = m_ide.WindowManager.CreateLayout("TileSetEditor");
            if (windows != null && windows[0] is Window)
            {
                m_editorWindow = (Window)windows[0];
                // m_editorWindow must be assigned before TileSet, because the setter binds the
                // tile set to whatever window is stored at that moment and sets the title from it.
                TileSet = _resource;
                // The window becomes a chain root in the target workspace before the restore
                // below, which locates that chain through FindParentChain.
                m_ide.WindowManager.AddChainRoot(m_editorWindow, _workspace);
                m_editorWindow.OnDestroyed.DoEveryTime(TileSetWindow_Destroyed);
                m_editorWindow.OnCloseBegin.DoEveryTime(TileSetWindow_Close);

                // Only for a layout restore: the saved WorkspaceChain child is loaded and applied
                // to the chain just created for this window.
                if ( _xmlNode != null ){
                    XmlNode workSpaceChainNode = _xmlNode.SelectSingleNode("WorkspaceChain");
                    if ( workSpaceChainNode != null )
                    {
                        SolbeTec.User.UserPrefs.WorkspaceChainInfo chainInfo = new SolbeTec.User.UserPrefs.WorkspaceChainInfo("WorkspaceChain");
                        chainInfo.LoadLayout(workSpaceChainNode);
                        m_ide.WindowManager.FindParentChain(m_editorWindow).RestoreWorkspaceChainInfo(chainInfo);
                        
                    }
                }

                // Every button is optional in the layout. A missing one leaves its sub-window
                // reachable through OpenEditorWindow, the shortcuts and the commands. A click
                // passes true, so the new or already-open window also receives focus.
                m_nameTextBox = m_editorWindow.FindGadget<TextBox>("name_textbox", true);
                m_propertiesButton = m_editorWindow.FindGadget<Button>("tileset_properties", true);
                if (m_propertiesButton != null)
                {
                    m_propertiesButton.OnButtonClick.DoEveryTime(() =>
                    {
                        OpenPropertiesWindow(true);
                    });
                }
                m_brushBuilderButton = m_editorWindow.FindGadget<Button>("tileset_scratchpad", true);
                if (m_brushBuilderButton != null)
                {
                    m_brushBuilderButton.OnButtonClick.DoEveryTime(() =>
                    {
                        OpenBrushBuilderWindow(true);
                    });
                }
                m_animationButton = m_editorWindow.FindGadget<Button>("tileset_animation", true);
                if (m_animationButton != null)
                {
                    m_animationButton.OnButtonClick.DoEveryTime(() =>
                    {
                        OpenAnimationWindow(true);
                    });
                }
                m_autotileButton = m_editorWindow.FindGadget<Button>("tileset_autotile", true);
                if (m_autotileButton != null)
                {
                    m_autotileButton.OnButtonClick.DoEveryTime(() =>
                    {
                        OpenAutoTileWindow(true);
                    });
                }

                // From here on, SaveProjectLayout is called whenever the project layout is saved;
                // OpenCommand is passed along with the registration.
                SolbeTec.User.UserPrefs.ProjectLayout.RegisterForSave(m_editorWindow, this, SaveProjectLayout, OpenCommand);

                // register for bookmarks
                Command.execute("register_bookmark_type", this, OpenCommand);
                // Active bookmarks that target this tile set's main window are applied here. Each
                // sub-window applies its own bookmarks in its open method.
                ApplyBookmark(m_editorWindow, eTileSetEditorWindow.Main);
                if (_xmlNode == null)
                {
                    // _openPropertiesWindow is false when Initialise has a specific window to
                    // open, so properties do not appear beside it. Passing false opens the window
                    // without taking focus.
                    if (_openPropertiesWindow)
                    {
                        OpenPropertiesWindow(false);
                    }
                    
                    if (_bookmark == null)
                    {
                        m_ide.WindowManager.SetFocus(m_editorWindow, true, false, false);
                        m_ide.WindowManager.PanToGadget(m_editorWindow);
                    }
                    else
                    {
                        // With a bookmark, focus goes to the window the bookmark names, which is
                        // opened first if needed, instead of to the main window.
                        OpenEditorWindow(_bookmark.TileSetWindow);
                    }
                }
                else
                {
                    // A restored layout reopens only the sub-windows whose flag is the literal
                    // string "true", matching what SaveProjectLayout writes. None of them takes
                    // focus.
                    if (_xmlNode.Attributes["properties"] != null && _xmlNode.Attributes["properties"].Value == "true")
                    {
                        OpenPropertiesWindow(false);
                    }
                    if (_xmlNode.Attributes["brushbuilder"] != null && _xmlNode.Attributes["brushbuilder"].Value == "true")
                    {
                        OpenBrushBuilderWindow(false);
                    }
                    if (_xmlNode.Attributes["animation"] != null && _xmlNode.Attributes["animation"].Value == "true")
                    {
                        OpenAnimationWindow(false);
                    }
                    if (_xmlNode.Attributes["autotile"] != null && _xmlNode.Attributes["autotile"].Value == "true")
                    {
                        OpenAutoTileWindow(false);
                    }
                }

                // The entry is registered only after every sub-window above has been created. A
                // second editor for the same tile set would make Add throw, so open requests go
                // through the OpenTileSets lookups in Initialise and GetBookmark.
                OpenTileSets.Add(TileSet, new KeyValuePair<TileSetEditorModule, Window>(this, m_editorWindow));
            }
            // Module shortcuts are registered once per created window and unregistered in
            // TileSetWindow_Close.
            AddShortcuts();
            return m_editorWindow;
        }

        /// <summary>
        /// Asks the bookmark manager to apply each active TileSetBookmark whose tile set is this
        /// editor's and whose window type is the given one. Nothing happens when the IDE has no
        /// bookmark manager.
        /// </summary>
        private void ApplyBookmark(Window _window, eTileSetEditorWindow _windowType)
        {
            BookmarkManager?.ApplyActiveBookmarks<TileSetBookmark>(_window, (SolbeTec.Utils.Bookmark bm) =>
            {
                TileSetBookmark tileSetBookmark = bm as TileSetBookmark;
                // Tile sets are compared by reference, the same test TileSetBookmark.Equals uses.
                return tileSetBookmark.TileSetId == TileSet && tileSetBookmark.TileSetWindow == _windowType;
            });
        }

        private void OnConfigChanging(string _newcfg, string _oldcfg)
        {
        }

        private void OnConfigChanged(string _newCfg, string _oldCfg)
        {
        }

        /// <summary>
        /// Only the "textureGroups" property triggers a rebuild; other graphics option changes are
        /// ignored.
        /// </summary>
        private void GraphicsOptions_Changed(object _sender, string _propertyname)
        {
            if (_propertyname == "textureGroups")
            {
                UpdateTextureGroups();
            }
        }
        /// <summary>
        /// Rebuilds the texture-group combo from the current project's groups, in project order. It
        /// returns at once while m_comboTextureGroups is null, which is the case when the
        /// properties window is closed or its combo has been destroyed. The item whose group equals
        /// the tile set's textureGroupId becomes the displayed item; if no group matches,
        /// SetDisplayGadget is never called.
        /// </summary>
        private void UpdateTextureGroups()
        {
            if (m_comboTextureGroups == null)
            {
                return;
            }
            m_comboTextureGroups.SelectionListBox.RemoveAllListItems(false);

            foreach (GMTextureGroup _group in ProjectInfo.Current.TextureGroups) {
                SolbeTec.GUI.GUIBase item = CreateNewTextureGroupItem(_group);
                m_comboTextureGroups.AddItem(item);
                if (_group == TileSet.textureGroupId)
                {
                    // The selection handler is detached around SetDisplayGadget. This programmatic
                    // choice then cannot reach TextureGroupSelected and record an undoable
                    // texture-group change. The handler is reattached straight after.
                    m_comboTextureGroups.OnSelectionChange.Remove(TextureGroupSelected);
                    m_comboTextureGroups.SetDisplayGadget(item);
                    m_comboTextureGroups.OnSelectionChange.DoEveryTime(TextureGroupSelected);
                }
            }
        }

        /// <summary>
        /// Each item is the first gadget of the "SpriteEditor_TextureGroup_Item" layout, bound to
        /// the group for display. Tag carries the group so TextureGroupSelected can read it back
        /// from the chosen item.
        /// </summary>
        private GUIBase CreateNewTextureGroupItem(GMTextureGroup _textureGroup)
        {
            GUIBase gadget = (GUIBase)m_ide.WindowManager.CreateLayout("SpriteEditor_TextureGroup_Item")[0];
            gadget.BindModelObject(_textureGroup);
            gadget.Tag = _textureGroup;
            return gadget;
        }

        /// <summary>
        /// Creates the properties window on the first call and reuses it afterwards; _focus only
        /// decides whether the window is then focused and panned to. Setup runs in this order:
        /// bookmarks, texture-group combo, tile-size inputs, chain link to the properties button,
        /// close and destroy cleanup, model binding, sprite filters, then the project subscriptions
        /// that keep the combo current.
        /// </summary>
        private void OpenPropertiesWindow(bool _focus)
        {
            // Open the whinbob!
            if (m_propertiesWindow == null)
            {
                List<IGadget> windows = IDEPackage.WindowManager.CreateLayout("TileSetEditor_Properties");
                if (windows != null && windows.Count > 0)
                {
                    m_propertiesWindow = windows[0] as Window;
                    if (m_propertiesWindow != null)
                    {
                        ApplyBookmark(m_propertiesWindow, eTileSetEditorWindow.Properties);

                        // locate widget for tilewidth
                        NumericTextBox tilewidth = m_propertiesWindow.FindGadget<NumericTextBox>("tile_width", true);
                        NumericTextBox tileheight = m_propertiesWindow.FindGadget<NumericTextBox>("tile_height", true);

                        // The combo reference is dropped when the gadget is destroyed, so
                        // UpdateTextureGroups stops touching it. Removing the handler before
                        // DoEveryTime keeps TextureGroupSelected from being attached twice.
                        m_comboTextureGroups = m_propertiesWindow.FindGadget<ComboBox>("combo_texturegroup", true);
                        if (m_comboTextureGroups != null)
                        {
                            UpdateTextureGroups();
                            m_comboTextureGroups.OnDestroyed.DoEveryTime((GUIBase a) =>
                            {
                                m_comboTextureGroups = null;
                            });
                            m_comboTextureGroups.OnSelectionChange.Remove(TextureGroupSelected);
                            m_comboTextureGroups.OnSelectionChange.DoEveryTime(TextureGroupSelected);
                        }                        

                        if(tilewidth != null)
                        {
                            tilewidth.GUIFlags |= eGUIFlags.None;

                            // Width edits are committed when input completes, and the (int) cast
                            // truncates, so 31.9 becomes 31. Only a wider tile triggers the room
                            // check. Example: tileWidth 16 changed to 32 checks every room at 32
                            // by tileHeight. Changed to 8, CheckTileSizeResult gets null and
                            // applies the change with undo at once.
                            tilewidth.OnInputComplete.DoEveryTime(_value =>
                            {
                                int newwidth = (int)(tilewidth.Value);
                                if (newwidth != TileSet.tileWidth)
                                {
                                    List<GMRoom> roomsUsingThisTileSet = (newwidth > TileSet.tileWidth) ? TileSetEditorModule.CheckTileSizeAgainstRooms(TileSet, newwidth, TileSet.tileHeight) : null;
                                    // The width dialog field is passed first and the height field
                                    // second, so any pending height confirmation is closed when a
                                    // width confirmation opens. The cancel action puts the box
                                    // back to the model's current width.
                                    CheckTileSizeResult("tile width altered", roomsUsingThisTileSet, () => { TileSet.tileWidth = newwidth; }, () => { tilewidth.Value = TileSet.tileWidth; }, ref m_tileSizeConfirmWidth, ref m_tileSizeConfirmHeight, tilewidth);
                                }
                            });
                        }

                        if(tileheight != null)
                        {
                            tileheight.GUIFlags |= eGUIFlags.None;
                            // Mirrors the width handler with the dimensions swapped. Only a taller
                            // tile triggers the room check, at tileWidth by newheight, and the two
                            // dialog references are passed in the opposite order.
                            tileheight.OnInputComplete.DoEveryTime(_value =>
                            {
                                int newheight = (int)(tileheight.Value);
                                if (newheight != TileSet.tileHeight)
                                {
                                    List<GMRoom> roomsUsingThisTileSet = (newheight > TileSet.tileHeight) ? TileSetEditorModule.CheckTileSizeAgainstRooms(TileSet, TileSet.tileWidth, newheight) : null;
                                    CheckTileSizeResult("tile height altered", roomsUsingThisTileSet, () => { TileSet.tileHeight = newheight; }, () => { tileheight.Value = TileSet.tileHeight; }, ref m_tileSizeConfirmHeight, ref m_tileSizeConfirmWidth, tileheight);
                                }
                            });
                        }
                        // Links the window to the properties button in the window chain; the other
                        // sub-windows are linked to their own buttons the same way.
                        IDEPackage.WindowManager.AddChainLink(m_propertiesButton, m_propertiesWindow, null);
                        // Runs once as closing begins. It clears the field so the next open builds
                        // a new window, closes any pending size confirmation and detaches the
                        // project events added below. The destroy handler repeats the same steps,
                        // so the cleanup happens whichever of the two runs. Removing a C# event
                        // handler that is no longer attached does nothing, so running both is
                        // harmless.
                        m_propertiesWindow.OnCloseBegin.DoOnce(() =>
                        {
                            m_propertiesWindow = null;

                            if (m_tileSizeConfirmHeight != null)
                            {
                                m_tileSizeConfirmHeight.Close();
                            }
                            if (m_tileSizeConfirmWidth != null)
                            {
                                m_tileSizeConfirmWidth.Close();
                            }

                            GMProject _project = TileSet?.project;

                            if (_project != null)
                            {
                                _project.OnResourceAdded -= Proj_OnResourceAdded;
                                _project.OnResourceRemoved -= Proj_OnResourceAdded;
                                _project.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
                            }
                        });
                        // The field is cleared only if the destroyed gadget is still the stored
                        // window. A destroy that arrives after a newer properties window was
                        // opened therefore keeps the newer reference.
                        m_propertiesWindow.OnDestroyed.DoEveryTime(_destroy =>
                        {
                            if (m_propertiesWindow == _destroy)
                                m_propertiesWindow = null;

                            if (m_tileSizeConfirmHeight != null)
                            {
                                m_tileSizeConfirmHeight.Close();
                            }
                            if (m_tileSizeConfirmWidth != null)
                            {
                                m_tileSizeConfirmWidth.Close();
                            }

                            GMProject _project = TileSet?.project;

                            if (_project != null)
                            {
                                _project.OnResourceAdded -= Proj_OnResourceAdded;
                                _project.OnResourceRemoved -= Proj_OnResourceAdded;
                                _project.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
                            }
                        });
                        m_propertiesWindow.BindModelObject(TileSet);

                        SolbeTec.GUI.Gadgets.Resources.ResourceButton spriteSelectButton = m_propertiesWindow.FindGadget<SolbeTec.GUI.Gadgets.Resources.ResourceButton>("sprite_select_button", true);
                        SolbeTec.GUI.Gadgets.Resources.ResourceDropPanel spriteDropPanel = m_propertiesWindow.FindGadget<SolbeTec.GUI.Gadgets.Resources.ResourceDropPanel>("select_sprite", true);

                        // The drop panel's ResourceFilter limits it to sprites. Both selection
                        // gadgets share one filter that rejects SWF and Spine sprites and accepts
                        // everything else, including any resource that is not a sprite.
                        spriteDropPanel.ResourceFilter = new Type[] { typeof(GMSprite) };
                        Func<ResourceBase, bool> filterFunction = _res =>
                        {
                            GMSprite _sprite = _res as GMSprite;
                            if (_sprite == null || (_sprite.type != SolbeTec.Resources.eGMSpriteType.SWF && _sprite.type != SolbeTec.Resources.eGMSpriteType.Spine))
                            {
                                return true;
                            }
                            return false;
                        };
                        if (spriteSelectButton != null)
                        {
                            spriteSelectButton.FilterFunction = filterFunction;
                        }
                        if (spriteDropPanel != null)
                        {
                            spriteDropPanel.FilterFunction = filterFunction;
                        }

                        // Resource added and resource removed both route to Proj_OnResourceAdded,
                        // which rebuilds the combo only for texture groups. A change of active
                        // configuration always rebuilds it.
                        GMProject _project2 = TileSet.project;
                        _project2.OnResourceAdded += Proj_OnResourceAdded;
                        _project2.OnResourceRemoved += Proj_OnResourceAdded;
                        _project2.OnActiveConfigChanged += Project_OnActiveConfigChanged;
                    }
                }
            }


            if ((m_propertiesWindow != null) & _focus)
            {
                IDEPackage.WindowManager.SetFocus(m_propertiesWindow, true, false, false);
                IDEPackage.WindowManager.PanToGadget(m_propertiesWindow);
            }

        }

        /// <summary>
        /// Also receives removal events (see the subscriptions in OpenPropertiesWindow). The type
        /// test keeps unrelated resources from rebuilding the combo.
        /// </summary>
        private void Proj_OnResourceAdded(ResourceBase _id)
        {
            if (_id as GMTextureGroup != null)
            {
                UpdateTextureGroups();
            }
        }

        private void Project_OnActiveConfigChanged(string _newConfig)
        {
            UpdateTextureGroups();
        }

        /// <summary>
        /// Records the change as one undoable action on the tile set, named "Changed tile set
        /// texture group". The group comes from the item's Tag, set in CreateNewTextureGroupItem.
        /// The call is ignored when no tile set is open.
        /// </summary>
        private void TextureGroupSelected(SolbeTec.GUI.GUIBase _selection)
        {
            if (m_tileSet == null)
            {
                return;
            }
            SolbeTec.Core.Utils.UndoManager.DoUndoableAction("Changed tile set texture group", TileSet, () =>
            {
                TileSet.textureGroupId = (GMTextureGroup)_selection.Tag;
            });
        }

        /// <summary>
        /// Applies a tile-size change, asking first when rooms would be affected. With a null or
        /// empty room list the change is applied at once as an undoable action named by _action.
        /// Otherwise both pending dialogs are closed and a new OK/Cancel dialog listing the rooms
        /// is stored through _primaryConfirm; its result picks between the undoable apply and
        /// _cancel. The ref parameters write straight into the module's dialog fields, which is how
        /// the properties-window cleanup finds an open dialog.
        /// </summary>
        protected void CheckTileSizeResult( string _action, List<GMRoom> _affectedRooms, Action _apply, Action _cancel, ref SolbeTec.GUI.Gadgets.ConfirmDialog _primaryConfirm, ref SolbeTec.GUI.Gadgets.ConfirmDialog _secondaryConfirm, SolbeTec.GUI.GUIBase _focusGadget)
        {
            if (_affectedRooms == null || _affectedRooms.Count == 0)
            {
                SolbeTec.Core.Utils.UndoManager.DoUndoableAction(_action, TileSet, _apply);
                return;
            }


            if (_primaryConfirm != null)
            {
                _primaryConfirm.Close();
            }

            if (_secondaryConfirm != null)
            {
                // Closing the other dimension's dialog with Cancel leaves at most one size
                // confirmation on screen.
                _secondaryConfirm.Close(SolbeTec.GUI.Gadgets.eWindowCloseReason.Cancel);
            }

            _primaryConfirm = SolbeTec.GUI.Gadgets.ConfirmDialog.ShowDialog("OKCancelDialog", (SolbeTec.GUI.Gadgets.ConfirmDialog.eResult _result) =>
            {
                // Whatever the answer, focus returns to the gadget that was edited.
                IDEPackage.WindowManager.SetFocus(_focusGadget, true, false, false);
                if (_result == SolbeTec.GUI.Gadgets.ConfirmDialog.eResult.OK)
                {
                    SolbeTec.Core.Utils.UndoManager.DoUndoableAction(_action, TileSet, _apply);
                }
                else
                {
                    // Any result other than OK resets the box to the model value, so the box shows
                    // the size the model still holds.
                    _cancel();
                }
            }, "TileSetEditor_WarningRoomTileLayersAffected", null, "cloud.Tile Sets Editor.Confirm Dialogs.tileSizeChangeConfirm");
            if (_primaryConfirm != null)
            {
                // Builds the room list for the dialog text. Rooms "A" and "B" give "A, B, ", and
                // TrimEnd strips the trailing comma and space to leave "A, B".
                string roomsString = "";
                foreach (GMRoom room in _affectedRooms)
                {
                    roomsString += room.name + ", ";
                }
                roomsString = roomsString.TrimEnd(new char[] { ' ', ',' });
                _primaryConfirm.SetLocalisationArguments(roomsString);
                _primaryConfirm.StyleName = "tileset_confirm_size";
            }
        }

        /// <summary>
        /// Returns every room with at least one non-empty tile that would fall outside the room at
        /// the given tile size, in the order the resource helper yields them. An empty list means
        /// no room is affected and the caller applies the change without asking.
        /// </summary>
        internal static List<GMRoom> CheckTileSizeAgainstRooms(GMTileSet _tileset, int _width, int _height)
        {
            IEnumerable<GMRoom> rooms = ResourcesHelper.RetrieveResourceListByType<GMRoom>();
            List<GMRoom> affectedRooms = new List<GMRoom>();
            foreach (GMRoom room in rooms)
            {
                if (CheckTileSizeAgainstRoom(_tileset, _width, _height, room))
                {
                    affectedRooms.Add(room);
                }
            }
            return affectedRooms;
        }

        /// <summary>
        /// Checks every tile layer in the room, nested sub-layers included, that uses this tile
        /// set. At the new size the room spans ceil(roomWidth / width) columns and ceil(roomHeight
        /// / height) rows; any tile with an index above zero at or beyond either limit makes the
        /// room affected. Example: a 1000-pixel-wide room at width 48 spans ceil(20.83) = 21
        /// columns, so layer columns 21 onward are searched. A width or height of zero gives a
        /// limit of 0, so in that direction the whole grid counts.
        /// </summary>
        internal static bool CheckTileSizeAgainstRoom(GMTileSet _tileSet, int _width, int _height, GMRoom _room)
        {
            foreach (GMRTileLayer tileLayer in GMRoom.RetrieveAllSubLayers(_room.layers).OfType<GMRTileLayer>()) {
                if (tileLayer.tilesetId == _tileSet)
                {
                    int xoffset = (_width > 0) ? (int)(Math.Ceiling((float)_room.roomSettings.Width / (float)_width)) : 0;
                    int yoffset = (_height > 0) ? (int)(Math.Ceiling((float)_room.roomSettings.Height / (float)_height)) : 0;
                    bool foundTile = false;
                    // First pass: every column from the limit to the grid edge, all rows. Second
                    // pass: every row from the limit down, all columns. Each pass returns on its
                    // first hit.
                    for (int i = xoffset; i < tileLayer.tiles.Width && !foundTile; i++)
                    {
                        for (int j = 0; j < tileLayer.tiles.Height; j++)
                        {
                            if (tileLayer.tiles.GetTileIndex(i, j) > 0)
                            {
                                return true;
                            }
                        }
                    }
                    for (int j = yoffset; j < tileLayer.tiles.Height && !foundTile; j++)
                    {
                        for (int i = 0; i < tileLayer.tiles.Width; i++)
                        {
                            if (tileLayer.tiles.GetTileIndex(i, j) > 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the brush builder on the first call and reuses it afterwards. The field is
        /// assigned before the tool buttons are built, because InstantiateToolButtons scopes each
        /// tool shortcut to m_brushBuilderWindow. The macro page and brush settings receive the
        /// module's EditingTool. The user buttons on the two library panels open the auto-tile and
        /// animation windows.
        /// </summary>
        private void OpenBrushBuilderWindow(bool _focus)
        {
            // Open the whinbob!
            if (m_brushBuilderWindow == null)
            {
                List<IGadget> windows = IDEPackage.WindowManager.CreateLayout("TileSetEditor_Scratchpad");
                if (windows != null && windows.Count > 0)
                {
                    m_brushBuilderWindow = windows[0] as Window;
                    if (m_brushBuilderWindow != null)
                    {
                        // Replaced by the list InstantiateToolButtons fills. It stays empty when
                        // the layout has no control panel, and the close handler then unregisters
                        // nothing.
                        List<SolbeTec.KeyboardShortcuts.Shortcut> shortcuts = new List<SolbeTec.KeyboardShortcuts.Shortcut>();
                        ApplyBookmark(m_brushBuilderWindow, eTileSetEditorWindow.BrushBuilder);

                        StackPanel controlPanel = m_brushBuilderWindow.FindGadget<StackPanel>("control_panel", true);
                        if (controlPanel != null)
                        {
                            InstantiateToolButtons(controlPanel, out shortcuts);
                        }

                        m_macroPage = m_brushBuilderWindow.FindGadget<TileSetEditor_MacroPage>("tileset_editor_macro_page", true);
                        TileSetEditor_TileEditing_BrushSettings settings = m_brushBuilderWindow.FindGadget<TileSetEditor_TileEditing_BrushSettings>("brush_settings", true);

                        Window autoTilePanel = m_brushBuilderWindow.FindGadget<Window>("auto_tile_library_panel", true);
                        Window animationPanel = m_brushBuilderWindow.FindGadget<Window>("animation_library_panel", true);

                        if (m_macroPage != null)
                        {
                            m_macroPage.EditingTool = EditingTool;
                            m_macroPage.InitGadgetCallbacks();
                        }
                        if (settings != null)
                        {
                            settings.EditingTool = EditingTool;
                        }
                        if (autoTilePanel != null && autoTilePanel.UserButton != null)
                        {
                            autoTilePanel.UserButton.OnButtonClick.DoEveryTime(() =>
                            {
                                OpenEditorWindow(eTileSetEditorWindow.AutoTile);
                            });
                        }
                        if (animationPanel != null && animationPanel.UserButton != null)
                        {
                            animationPanel.UserButton.OnButtonClick.DoEveryTime(() =>
                            {
                                OpenEditorWindow(eTileSetEditorWindow.Animation);
                            });
                        }

                        m_brushBuilderWindow.BindModelObject(TileSet);
                        IDEPackage.WindowManager.AddChainLink(m_brushBuilderButton, m_brushBuilderWindow, null);
                        // As closing begins, the tool shortcuts are unregistered and the window
                        // and macro page fields cleared; UpdateBrush then becomes a no-op.
                        m_brushBuilderWindow.OnCloseBegin.DoOnce(() =>
                        {
                            shortcuts.ForEach(UnregisterShortcut);
                            shortcuts.Clear();
                            m_brushBuilderWindow = null;
                            m_macroPage = null;
                        });
                    }
                }
            }


            if ((m_brushBuilderWindow != null) & _focus)
            {
                IDEPackage.WindowManager.SetFocus(m_brushBuilderWindow, true, false, false);
                IDEPackage.WindowManager.PanToGadget(m_brushBuilderWindow);
            }

        }
        /// <summary>
        /// Creates the animation window on the first call and reuses it afterwards. The animation
        /// panel supplies its own shortcuts, registered here and unregistered as closing begins.
        /// Tiles picked in the display reach the panel only on mouse release. Selecting a library
        /// node selects its animation, and the panel's frame selection updates the two labels and
        /// the library's selected node.
        /// </summary>
        private void OpenAnimationWindow(bool _focus)
        {
            // Open the whinbob!
            if (m_animationWindow == null)
            {
                List<IGadget> windows = IDEPackage.WindowManager.CreateLayout("TileSetEditor_Animations");
                if (windows != null && windows.Count > 0)
                {
                    m_animationWindow = windows[0] as Window;
                    if (m_animationWindow != null)
                    {
                        ApplyBookmark(m_animationWindow, eTileSetEditorWindow.Animation);

                        List<SolbeTec.KeyboardShortcuts.GadgetShortcut> shortcuts = new List<SolbeTec.KeyboardShortcuts.GadgetShortcut>();
                        m_animations = m_animationWindow.FindGadget<TileSetEditor_Animations>("animation_panel", true);
                        if (m_animations != null)
                        {
                            shortcuts = m_animations.Shortcuts.ToList();
                            shortcuts.ForEach(RegisterShortcut);

                            TileSetEditor_TileDisplay display = m_animationWindow.FindGadget<TileSetEditor_TileDisplay>("tile_display_panel", true);
                            if (display != null)
                            {
                                display.OnMouseSelectTile.DoEveryTime((_tileValue, _mouseRelease) =>
                                {
                                    if (_mouseRelease)
                                    {
                                        m_animations.MouseUpTile(_tileValue);
                                    }
                                });

                                Label frameIndex = m_animationWindow.FindGadget<Label>("frame_index", true);
                                Label tileIndex = m_animationWindow.FindGadget<Label>("tile_index", true);


                                m_animationLibrary = m_animationWindow.FindGadget<TileSetEditor_TileEditing_AnimationLibrary>("animation_library", true);
                                if (m_animationLibrary != null)
                                {
                                    m_animationLibrary.OnSelectedNodesChanged.DoEveryTime(_nodes =>
                                    {
                                        // With no selection, or a first node whose Tag is not a
                                        // GMTileAnimation, the panel is given null.
                                        GMTileAnimation _selectedAnim = (_nodes != null && _nodes.Count > 0) ? _nodes[0].Tag as GMTileAnimation : null;
                                        m_animations.SelectAnimation(_selectedAnim);
                                    });
                                }



                                m_animations.OnFrameSelected.DoEveryTime((_anim, _frame, _tile) =>
                                {
                                    if (frameIndex != null)
                                    {
                                        frameIndex.Caption = _frame.ToString();
                                        // A negative frame or tile index disables its label while
                                        // the label still shows the number.
                                        frameIndex.RequestDisabled = (_frame < 0);
                                    }
                                    if (tileIndex != null)
                                    {
                                        tileIndex.Caption = _tile.ToString();
                                        tileIndex.RequestDisabled = (_tile < 0);
                                    }
                                    if (m_animationLibrary != null)
                                    {
                                        m_animationLibrary.SelectNode(_anim);
                                    }
                                });
                            }
                        }
                        m_animationWindow.BindModelObject(TileSet);
                        IDEPackage.WindowManager.AddChainLink(m_animationButton, m_animationWindow, null);
                        m_animationWindow.OnCloseBegin.DoOnce(() =>
                        {
                            shortcuts.ForEach(UnregisterShortcut);
                            shortcuts.Clear();
                            m_animationWindow = null;
                            m_animations = null;
                        });
                    }
                }
            }


            if ((m_animationWindow != null) & _focus)
            {
                IDEPackage.WindowManager.SetFocus(m_animationWindow, true, false, false);
                IDEPackage.WindowManager.PanToGadget(m_animationWindow);
            }

        }

        /// <summary>
        /// Follows the same pattern as the animation window. The grid's shortcuts are registered
        /// and later unregistered, and tile display clicks reach the grid on mouse release. The
        /// library and the grid keep each other's selection in step through SelectAutoTileSet and
        /// SelectNode.
        /// </summary>
        private void OpenAutoTileWindow(bool _focus)
        {
            // Open the whinbob!
            if (m_autotileWindow == null)
            {
                List<IGadget> windows = IDEPackage.WindowManager.CreateLayout("TileSetEditor_AutoTiles");
                if (windows != null && windows.Count > 0)
                {
                    m_autotileWindow = windows[0] as Window;
                    if (m_autotileWindow != null)
                    {
                        List<SolbeTec.KeyboardShortcuts.GadgetShortcut> shortcuts = new List<SolbeTec.KeyboardShortcuts.GadgetShortcut>();
                        ApplyBookmark(m_autotileWindow, eTileSetEditorWindow.AutoTile);

                        m_autotiles = m_autotileWindow.FindGadget<TileSetEditor_AutoTiling>("autotile_grid", true);

                        if (m_autotiles != null)
                        {
                            TileSetEditor_TileDisplay display = m_autotileWindow.FindGadget<TileSetEditor_TileDisplay>("tile_display_panel", true);
                            if (display != null)
                            {
                                display.OnMouseSelectTile.DoEveryTime((_tileValue, _mouseRelease) =>
                                {
                                    if (_mouseRelease)
                                    {
                                        m_autotiles.MouseUpOnTileDisplay(_tileValue);
                                    }
                                });
                            }
                            shortcuts = m_autotiles.Shortcuts.ToList();
                            shortcuts.ForEach(RegisterShortcut);
                        }
                        m_autotileLibrary = m_autotileWindow.FindGadget<TileSetEditor_TileEditing_AutoTileLibrary>("autotile_library", true);
                        if (m_autotileLibrary != null)
                        {
                            m_autotileLibrary.OnSelectedNodesChanged.DoEveryTime(_nodes =>
                            {
                                // With no selection, or a first node whose Tag is not a
                                // GMAutoTileSet, the grid is given null.
                                GMAutoTileSet _selectedAutoTileSet = (_nodes != null && _nodes.Count > 0) ? _nodes[0].Tag as GMAutoTileSet : null;
                                m_autotiles.SelectAutoTileSet(_selectedAutoTileSet);
                            });
                        }
                        m_autotiles.OnAutoTileSetSelected.DoEveryTime(_autotile =>
                        {
                            if (m_autotileLibrary != null)
                            {
                                m_autotileLibrary.SelectNode(_autotile);
                            }
                        });

                        m_autotileWindow.BindModelObject(TileSet);
                        IDEPackage.WindowManager.AddChainLink(m_autotileButton, m_autotileWindow, null);
                        m_autotileWindow.OnCloseBegin.DoOnce(() =>
                        {
                            shortcuts.ForEach(UnregisterShortcut);
                            shortcuts.Clear();
                            m_autotileWindow = null;
                            m_autotiles = null;
                        });
                    }
                }
            }


            if ((m_autotileWindow != null) & _focus)
            {
                IDEPackage.WindowManager.SetFocus(m_autotileWindow, true, false, false);
                IDEPackage.WindowManager.PanToGadget(m_autotileWindow);
            }

        }

        /// <summary>
        /// Starts an undoable action for edits to a tile map and stores its id on the map, so
        /// EndTileMapUndoAction needs only the map to close it.
        /// </summary>
        public static void StartTileMapUndoAction(SolbeTec.Resources.TileMap _tilemap, string _description, object _undoContext = null)
        {
            _tilemap.UndoActionId = SolbeTec.Core.Utils.UndoManager.StartUndoableAction(_description, _tilemap, _undoContext);
        }

        /// <summary>
        /// Ends the action started by StartTileMapUndoAction and resets the id to Guid.Empty. A
        /// second call, or a call with no action started, does nothing.
        /// </summary>
        public static void EndTileMapUndoAction(SolbeTec.Resources.TileMap _tilemap)
        {
            if (_tilemap.UndoActionId != Guid.Empty)
            {
                SolbeTec.Core.Utils.UndoManager.EndUndoableAction(_tilemap.UndoActionId);
                _tilemap.UndoActionId = Guid.Empty;
            }
        }

        /// <summary>
        /// Does nothing when no main window is open; otherwise closes it with the Cancel reason.
        /// </summary>
        [PluginFunction("close_tileset_editor", "close_project_layout", "Close tileset editor", "function")]
        public void CloseEditor()
        {
            if (m_editorWindow != null)
            {
                m_editorWindow.Close(SolbeTec.GUI.Gadgets.eWindowCloseReason.Cancel);
            }
        }

        /// <summary>
        /// Bookmark that names one tile set and one of its editor windows. Two bookmarks are equal
        /// when they hold the same tile set object and window type, and the hash is built from the
        /// same two values so equal bookmarks hash alike.
        /// </summary>
        public class TileSetBookmark : SolbeTec.Utils.Bookmark, IEquatable<TileSetBookmark>
        {
            private GMTileSet m_tileSetId;
            /// <summary>
            /// The setter passes the value through the base class's Preprocess and keeps it only if
            /// the result is still a GMTileSet; otherwise the id becomes null.
            /// </summary>
            public GMTileSet TileSetId { get { return m_tileSetId; } set { m_tileSetId = Preprocess(value) as GMTileSet; } }
            public eTileSetEditorWindow TileSetWindow;

            public override ResourceBase InspectableResource => m_tileSetId;

            /// <summary>
            /// Returns null for main-window bookmarks and when the tile set or its name is missing.
            /// A sub-window bookmark appends the tile set name, so a title "Animation" for tile set
            /// "forest" becomes "Animation: forest".
            /// </summary>
            public override string GetDisplayTitle(string _title)
            {
                if (TileSetWindow != eTileSetEditorWindow.Main)
                {
                    string rname = TileSetId?.name;
                    if (rname != null)
                    {
                        return _title + ": " + rname;
                    }
                }
                return null;
            }

            public override bool Equals(object obj)
            {
                TileSetBookmark bm = obj as TileSetBookmark;
                if (bm == null)
                {
                    return false;
                }

                return Equals(bm);
            }

            public override int GetHashCode()
            {
                return ((TileSetId.GetHashCode() ^ TileSetWindow.GetHashCode()).GetHashCode());
            }

            public bool Equals(TileSetBookmark _rhs)
            {
                // If parameter is null, return false.
                if (_rhs == null)
                {
                    return false;
                }

                // Optimization for a common success case.
                if (ReferenceEquals(this, _rhs))
                {
                    return true;
                }

                // Check properties that this class declares.
                if (TileSetId == _rhs.TileSetId && TileSetWindow == _rhs.TileSetWindow)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Creates a bookmark for what this editor is showing. It defaults to the main window and
        /// records a sub-window type instead when the IDE's active window is one of the four
        /// sub-windows. A window whose parent is the brush builder is recorded as the brush
        /// builder, and the bookmark's gadget becomes the brush builder window itself.
        /// </summary>
        [PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public TileSetBookmark SetBookmark()
        {
            TileSetBookmark bm = new TileSetBookmark();
            // The active gadget is preferred; when there is none, the active window is used.
            bm._gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow;
            bm._owner = this;
            bm.TileSetId = TileSet;
            bm.TileSetWindow = eTileSetEditorWindow.Main;

            GUIBase activeWindow = m_ide.WindowManager.ActiveWindow;
            if (activeWindow != null)
            {
                if (m_propertiesWindow == activeWindow)
                {
                    bm.TileSetWindow = eTileSetEditorWindow.Properties;
                }
                else if (m_animationWindow == activeWindow)
                {
                    bm.TileSetWindow = eTileSetEditorWindow.Animation;
                }
                else if (m_autotileWindow == activeWindow)
                {
                    bm.TileSetWindow = eTileSetEditorWindow.AutoTile;
                }
                else if (m_brushBuilderWindow == activeWindow)
                {
                    bm.TileSetWindow = eTileSetEditorWindow.BrushBuilder;
                }
                else if (activeWindow.GetParentWindow() == m_brushBuilderWindow && m_brushBuilderWindow != null)
                {
                    bm._gadget = m_brushBuilderWindow;
                    bm.TileSetWindow = eTileSetEditorWindow.BrushBuilder;
                }
            }
            return bm;
        }

        public enum eTileSetEditorWindow
        {
            None,
            Main,
            Properties,
            BrushBuilder,
            Animation,
            AutoTile
        }

        /// <summary>
        /// Focuses the requested window, opening a sub-window first when it is closed, and returns
        /// it. None returns null, and the result is also null when a sub-window's layout did not
        /// yield a Window.
        /// </summary>
        public GUIBase OpenEditorWindow(eTileSetEditorWindow _window)
        {
            GUIBase retGadget = null;
            switch (_window)
            {
                case eTileSetEditorWindow.Main:
                    m_ide.WindowManager.SetFocus(m_editorWindow, true, false, false);
                    m_ide.WindowManager.PanToGadget(m_editorWindow);
                    retGadget = m_editorWindow;
                    break;
                case eTileSetEditorWindow.Properties:
                    OpenPropertiesWindow(true);
                    retGadget = m_propertiesWindow;
                    break;
                case eTileSetEditorWindow.BrushBuilder:
                    OpenBrushBuilderWindow(true);
                    retGadget = m_brushBuilderWindow;
                    break;
                case eTileSetEditorWindow.Animation:
                    OpenAnimationWindow(true);
                    retGadget = m_animationWindow;
                    break;
                case eTileSetEditorWindow.AutoTile:
                    OpenAutoTileWindow(true);
                    retGadget = m_autotileWindow;
                    break;
            }

            return retGadget;
        }

        /// <summary>
        /// Opens the editor a bookmark points to. If another module already edits that tile set,
        /// that module shows the bookmarked window and this module deactivates without opening a
        /// window. Otherwise this module builds the editor from the bookmark, and a bookmark
        /// without a tile set just deactivates the module. Finally the bookmark's owner becomes the
        /// owner of the gadget that received focus, and the bookmark is passed to the
        /// update_bookmark command.
        /// </summary>
        public void GetBookmark(SolbeTec.Utils.Bookmark _bookmark)
        {
            TileSetBookmark bm = _bookmark as TileSetBookmark;
            if (bm == null)
            {
                return;
            }

            KeyValuePair<TileSetEditorModule, Window> kvp;
            GUIBase newFocus;
            if (bm.TileSetId != null && OpenTileSets.TryGetValue(bm.TileSetId, out kvp))
            {
                newFocus = kvp.Key.OpenEditorWindow(bm.TileSetWindow);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
            else
            {
                TabItem workspace = m_ide.WindowManager.CurrentWorkspace;
                if (bm.TileSetId != null)
                {
                    newFocus = CreateEditorWindow(bm.TileSetId, workspace, null, bm);
                }
                else
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }
            }

            bm._owner = newFocus.Owner;
            Command.execute("update_bookmark", bm);
        }

        /// <summary>
        /// Entry point after the module is created; Params[0] selects the mode. An XmlNode restores
        /// a saved layout, a TileSetBookmark opens that bookmark, and a list of resources opens
        /// those tile sets. In list mode, Params[2] may give the workspace and Params[3] the
        /// sub-window to show.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            m_tileSet = null;

            if (_ide.Params != null)
            {
                XmlNode layout = _ide.Params[0] as XmlNode;
                if (layout != null)
                {
                    LoadProjectLayout(layout);
                    return;
                }

                TileSetBookmark bookmark = _ide.Params[0] as TileSetBookmark;
                if (bookmark != null)
                {
                    GetBookmark(bookmark);
                    return;
                }

                IReadOnlyList<ResourceBase> tileSetList = _ide.Params[0] as IReadOnlyList<ResourceBase>;
                if (tileSetList != null)
                {
                    eTileSetEditorWindow? _activeWindow = null;
                    // Params[3] may be the enum itself or a string. The string form goes through
                    // Enum.TryParse, which is case-sensitive here: "Animation" maps to Animation,
                    // while "animation" leaves no window chosen.
                    if(_ide.Params.Length > 3)
                    {
                        var windowPram = _ide.Params[3];
                        if (windowPram is eTileSetEditorWindow)
                            _activeWindow = (eTileSetEditorWindow)windowPram;
                        else if(windowPram is string)
                        {
                            eTileSetEditorWindow parseRes;
                            if(Enum.TryParse((string)windowPram, out parseRes))
                                _activeWindow = parseRes;
                        }
                    }

                    List<GMTileSet> tilesetsToOpen = new List<GMTileSet>();
                    // The foreach casts each resource to GMTileSet, so an entry of any other type
                    // throws InvalidCastException.
                    foreach (GMTileSet resource in tileSetList)
                    {
                        KeyValuePair<TileSetEditorModule, Window> kvp;
                        // A tile set that already has an editor is not reopened. Its main window
                        // is focused or, when a window was requested, the owning module opens that
                        // window.
                        if (OpenTileSets.TryGetValue(resource, out kvp))
                        {
                            if (!_activeWindow.HasValue)
                            {
                                m_ide.WindowManager.SetFocus(kvp.Value, true, false, false);
                                m_ide.WindowManager.PanToGadget(kvp.Value);
                            } else
                            {
                                kvp.Key.OpenEditorWindow(_activeWindow.Value);
                            }

                            continue;
                        }
                        else
                        {
                            tilesetsToOpen.Add(resource);
                        }
                    }

                    if (tilesetsToOpen.Count > 0)
                    {
                        // Params[2] is used only when it is a TabItem; otherwise the current
                        // workspace receives the editor.
                        TabItem workspace = (_ide.Params.Length > 2) ? _ide.Params[2] as TabItem : null;
                        if (workspace == null)
                        {
                            workspace = _ide.WindowManager.CurrentWorkspace;
                        }

                        // This module takes the first unopened tile set, and each remaining one
                        // goes back through open_tileset_editor on its own with the same workspace
                        // and window choice. When a window was requested, properties are not
                        // auto-opened; the requested window is opened and focused instead.
                        CreateEditorWindow(tilesetsToOpen[0], workspace, null, null, !_activeWindow.HasValue);
                        if(_activeWindow.HasValue)
                            OpenEditorWindow(_activeWindow.Value);

                        for (int i = 1; i < tilesetsToOpen.Count; i++)
                        {
                            Command.execute("open_tileset_editor", new List<GMTileSet>() { tilesetsToOpen[i] }, null, workspace, _activeWindow);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers the settings type, caches the current settings and subscribes to preference
        /// changes; Unload reverses the registration and the subscription.
        /// </summary>
        public static void PluginInitialised()
        {
            SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(TileSetEditor_Settings));
            TileSetEditorSettings = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<TileSetEditor_Settings>();
            SolbeTec.Core.Utils.Preferences.PreferencesManager.OnChange.DoEveryTime(OnPrefsChange);
        }

        public static void Unload()
        {
            SolbeTec.Core.Utils.Preferences.PreferencesManager.Unregister(typeof(TileSetEditor_Settings));
            SolbeTec.Core.Utils.Preferences.PreferencesManager.OnChange.Remove(OnPrefsChange);
        }

        /// <summary>
        /// Acts only when some changed setting name contains "Tile Sets Editor". It then reloads
        /// the cached settings and marks every open editor's auto-tile window for re-rendering.
        /// </summary>
        private static void OnPrefsChange(List<string> _settings)
        {
            if (_settings.Any(_s => _s.Contains("Tile Sets Editor")))
            {
                TileSetEditorSettings = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<TileSetEditor_Settings>();

                // refresh displayed tilesets
                foreach (KeyValuePair<GMTileSet, KeyValuePair<TileSetEditorModule, Window>> kvp in OpenTileSets)
                {
                    if (kvp.Value.Key.m_autotileWindow != null)
                    {
                        kvp.Value.Key.m_autotileWindow.RequireRender = true;
                    }
                }
            }
        }

        // keyboard shortcut stuff
        private IReadOnlyList<SolbeTec.KeyboardShortcuts.Shortcut> ModuleShortcuts { get; set;}
        private static int ms_CurrentShortCutIndex = 0;

        /// <summary>
        /// Builds the module-wide shortcuts, registers them and keeps the list so
        /// TileSetWindow_Close can unregister exactly these. The main window's sprite selector
        /// registers its own shortcuts against this module. If that gadget is missing, a log line
        /// is written and the editor carries on without them.
        /// </summary>
        private void AddShortcuts()
        {
            IReadOnlyList<SolbeTec.KeyboardShortcuts.Shortcut> moduleShortcuts = CreateModuleShortcuts();
            moduleShortcuts.ForEach(RegisterShortcut);

            ModuleShortcuts = moduleShortcuts;

            SolbeTec.GUI.Gadgets.Resources.SpriteSelector spriteSelector
                = m_editorWindow.FindGadget<SolbeTec.GUI.Gadgets.Resources.SpriteSelector>("sprite_selector", true);

            if (spriteSelector != null)
                spriteSelector.RegisterShortcuts(this);
            else
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Default, "Error registering spriteSelector shortcuts - spriteSelector gadget could not be found");
        }

        /// <summary>
        /// Null shortcuts are skipped here and in UnregisterShortcut, so the lists passed in may
        /// hold nulls.
        /// </summary>
        private void RegisterShortcut(SolbeTec.KeyboardShortcuts.Shortcut shortcut)
        {
            if (shortcut == null) { return; }
            SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.RegisterShortcut(shortcut);
        }

        private void RemoveShortcuts(IReadOnlyList<SolbeTec.KeyboardShortcuts.Shortcut> shortcuts)
        {
            shortcuts.ForEach(UnregisterShortcut);
        }

        private void UnregisterShortcut(SolbeTec.KeyboardShortcuts.Shortcut shortcut)
        {
            if (shortcut == null) { return; }
            SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.UnregisterShortcut(shortcut);
        }

        /// <summary>
        /// Each shortcut binds a hotkey name to an action, with this module as its context. Delete
        /// and Backspace both delete the tile selection and then the focused animation or auto-tile
        /// set; the second step checks which of those windows is active.
        /// </summary>
        private IReadOnlyList<SolbeTec.KeyboardShortcuts.Shortcut> CreateModuleShortcuts()
        {
            SolbeTec.KeyboardShortcuts.Shortcut CreateModuleShortcut(string hotkeyName, Action action)
            {
                return new SolbeTec.KeyboardShortcuts.ModuleShortcut(hotkeyName, action, this);
            }

            return new List<SolbeTec.KeyboardShortcuts.Shortcut>()
            {
                CreateModuleShortcut("Cancel", ClearSelected),
                CreateModuleShortcut("Copy", CopySelected),
                CreateModuleShortcut("Cut", CutSelected),
                CreateModuleShortcut("TileSetEditor.InvertSelection", InvertSelected),
                CreateModuleShortcut("Delete", () => {DeleteSelected(); DeleteCurrentAnimation();}),
                CreateModuleShortcut("Backspace", () => {DeleteSelected(); DeleteCurrentAnimation(); }),
                CreateModuleShortcut("TileSetEditor.IncreaseBrushSize", BrushBuilder_IncreaseBrushSize),
                CreateModuleShortcut("TileSetEditor.DecreaseBrushSize", BrushBuilder_DecreaseBrushSize),
                CreateModuleShortcut("Open TileSet Properties", () => OpenEditorWindow(eTileSetEditorWindow.Properties)),
                CreateModuleShortcut("Open Brush Builder", () => OpenEditorWindow(eTileSetEditorWindow.BrushBuilder)),
                CreateModuleShortcut("Open Tile Animation", () => OpenEditorWindow(eTileSetEditorWindow.Animation)),
                CreateModuleShortcut("Open Auto Tiling", () => OpenEditorWindow(eTileSetEditorWindow.AutoTile)),
                CreateModuleShortcut("Rename", RenameSelected)
            };
        }

        /// <summary>
        /// Runs the tile editing tool's static registration hook for the plugin.
        /// </summary>
        public static void RegisterTools()
        {
            TileSetEditor_TileEditingTool.ToolRegistered();
            var shortcuts = TileSetEditor_TileEditingTool.ToolKeyboardShortcuts;
        }

        /// <summary>
        /// Creates a button for each tool the editing tool lists, in list order, and places the
        /// buttons in the panel grouped by ToolType. Each group gets its own StackPanel, with a
        /// separator between groups but none before the first. Each tool also gets a shortcut
        /// scoped to the brush builder window, registered here and returned through the out list
        /// for the caller to unregister. The buttons are then handed to the tool, which refreshes
        /// their state.
        /// </summary>
        protected void InstantiateToolButtons(StackPanel _toolpanel, out List<SolbeTec.KeyboardShortcuts.Shortcut> shortcuts)
        {
            shortcuts = new List<SolbeTec.KeyboardShortcuts.Shortcut>();
            List<ToolButton> buttons = EditingTool.Buttons;
            List<Button> gadgetButtons = new List<Button>();
            Dictionary<string, List<Button>> byToolType = new Dictionary<string, List<Button>>();
            foreach (ToolButton toolButton in buttons)
            {
                // Toggle tools report the new pressed state on every change, and their shortcut
                // passes the button's current Pressed value. Plain tools always receive true.
                Button button = toolButton.Toggle ? new ToggleButton() : new Button();
                button.StyleName = "room_editor_plugintool_button";
                button.StyleName = toolButton.Style;
                if (!string.IsNullOrEmpty(toolButton.LayoutID))
                {
                    button.LayoutID = new SolbeTec.GUI.Layout.LayoutID(toolButton.LayoutID);
                }
                Action shortcutCallback;
                if (toolButton.Toggle)
                {
                    button.OnButtonStateChange.DoEveryTime((bool _state) =>
                    {
                        toolButton.Callback(_state);
                    });
                    shortcutCallback = new Action(() =>
                    {
                        toolButton.Callback(button.Pressed);
                    });
                }
                else
                {
                    button.OnButtonClick.DoEveryTime(() =>
                    {
                        toolButton.Callback(true);
                    });
                    shortcutCallback = new Action(() =>
                    {
                        toolButton.Callback(true);
                    });
                }
                // Needs m_brushBuilderWindow to be set already; OpenBrushBuilderWindow assigns it
                // before calling here.
                SolbeTec.KeyboardShortcuts.GadgetShortcut newShortcut
                    = new SolbeTec.KeyboardShortcuts.GadgetShortcut(toolButton.HotkeyName, shortcutCallback, m_brushBuilderWindow, this);
                RegisterShortcut(newShortcut);
                shortcuts.Add(newShortcut);
                button.HotkeyName = toolButton.HotkeyName;
                List<Button> list;
                if (!byToolType.TryGetValue(toolButton.ToolType, out list))
                {
                    list = new List<Button>();
                    byToolType[toolButton.ToolType] = list;
                }
                list.Add(button);
                gadgetButtons.Add(button);
            }
            bool first = true;
            // Buttons are placed in the order the Dictionary yields the tool-type groups.
            foreach (KeyValuePair<string, List<Button>> toolGroup in byToolType)
            {
                if (!first)
                {
                    _toolpanel.AddChildGadget(new HorizontalSeparator()
                    {
                        StyleName = "tileset_tool_separator"
                    }, -1);
                }
                first = false;
                StackPanel box = new StackPanel();
                box.StyleName = "tileset_tool_panel";
                _toolpanel.AddChildGadget(box, -1);
                foreach( Button button in toolGroup.Value)
                {
                    box.AddChildGadget(button, -1);
                }
            }            
            EditingTool.ButtonInstances = gadgetButtons;
            EditingTool.UpdateToolButtons();
        }

        /// <summary>
        /// Collects the PanArea gadgets that the zoom commands act on. When the main window has
        /// focus, every open sub-window is searched; otherwise only a focused sub-window is,
        /// checked in the order properties, brush builder, animation, auto-tile. The main window's
        /// own gadgets are not searched. With no editor window focused the list is empty and
        /// zooming does nothing.
        /// </summary>
        private List<SolbeTec.GUI.GUIBase> GetPanAreas()
        {
            List<SolbeTec.GUI.GUIBase> areas = new List<SolbeTec.GUI.GUIBase>();
            if (m_editorWindow.HasFocus)
            {
                if (m_propertiesWindow != null)
                {
                    m_propertiesWindow.FindGadgets(typeof(PanArea), areas, true, true, true);
                }
                if (m_brushBuilderWindow != null)
                {
                    m_brushBuilderWindow.FindGadgets(typeof(PanArea), areas, true, true, true);
                }
                if (m_animationWindow != null)
                {
                    m_animationWindow.FindGadgets(typeof(PanArea), areas, true, true, true);
                }
                if (m_autotileWindow != null)
                {
                    m_autotileWindow.FindGadgets(typeof(PanArea), areas, true, true, true);
                }

            }
            else if (m_propertiesWindow != null && m_propertiesWindow.HasFocus)
            {                
                m_propertiesWindow.FindGadgets(typeof(PanArea), areas, true, true, true);
            }
            else if (m_brushBuilderWindow != null && m_brushBuilderWindow.HasFocus)
            {
                m_brushBuilderWindow.FindGadgets(typeof(PanArea), areas, true, true, true);
            }
            else if (m_animationWindow != null && m_animationWindow.HasFocus)
            {
                m_animationWindow.FindGadgets(typeof(PanArea), areas, true, true, true);
            }
            else if (m_autotileWindow != null && m_autotileWindow.HasFocus)
            {
                m_autotileWindow.FindGadgets(typeof(PanArea), areas, true, true, true);
            }
            return areas;
        }

        /// <summary>
        /// All three zoom commands apply one operation to every pan area that GetPanAreas returns.
        /// </summary>
        [PluginFunction("pan_area_zoomin", "", "zoom in pan area", "command")]
        public void PanAreaZoomIn()
        {
            foreach (PanArea panArea in GetPanAreas())
            {
                panArea.ZoomIn();
            }
        }

        [PluginFunction("pan_area_zoomout", "", "zoom in pan area", "command")]
        public void PanAreaZoomOut()
        {
            foreach (PanArea panArea in GetPanAreas())
            {
                panArea.ZoomOut();
            }
        }
        
        [PluginFunction("pan_area_reset", "", "zoom reset pan area", "command")]
        public void PanAreaZoomReset()
        {
            foreach (PanArea panArea in GetPanAreas())
            {
                panArea.ZoomReset();
            }
        }

		/// <summary>
		/// The selection commands act on the shared EditingTool and do nothing before the first
		/// editor window creates it. Copy and cut share CopySelection, with cut passing true.
		/// </summary>
		[PluginFunction("clear_tile_selection", "", "clear_tile_selection", "command")]
        public void ClearSelected()
        {
            if (EditingTool != null)
                EditingTool.ClearSelected(); ;
        }

        [PluginFunction("copy_tile_selection", "", "copy_tile_selection", "command")]
        public void CopySelected()
        {
            if (EditingTool != null)
                EditingTool.CopySelection(false);
        }

        [PluginFunction("cut_tile_selection", "", "cut_tile_selection", "command")]
        public void CutSelected()
        {
            if (EditingTool != null)
                EditingTool.CopySelection(true);
        }

        [PluginFunction("invert_tile_selection", "", "invert_tile_selection", "command")]
        public void InvertSelected()
        {
            if (EditingTool != null)
                EditingTool.InvertSelection();
        }

        [PluginFunction("delete_tile_selection", "", "delete_tile_selection", "command")]
        public void DeleteSelected()
        {
            if (EditingTool != null)
                EditingTool.DeleteSelection();
        }

        /// <summary>
        /// The animation window takes priority: if it is active its animation is deselected;
        /// otherwise the auto-tile set is deselected when that window is active.
        /// </summary>
        [PluginFunction("deselect_selected", "", "deselect the current focused animation/auto tile set", "command")]
        public void DeselectCurrentAnimation()
        {
            if (AnimationsActive())
            {
                m_animations.DeselectAnimation();
            } else if (AutoTilesActive())
            {
                m_autotiles.DeselectAutoTileSet();
            }
        }

        [PluginFunction("add_anim", "", "add a new animation", "command")]
        public void AddNewAnimation()
        {
            if (AnimationsActive())
            {
                m_animations.AddNewAnimation();
            }
        }

        [PluginFunction("delete_selected", "", "delete the current focused animation/auto tile set", "command")]
        public void DeleteCurrentAnimation()
        {
            if (AnimationsActive())
            {
                m_animations.DeleteCurrentAnimation();
            }
            else if (AutoTilesActive())
            {
                m_autotiles.DeleteCurrentAutoTileSet();
            }
        }

        /// <summary>
        /// Renames in the active library, checking animations first and auto-tiles second. With
        /// neither active, it focuses the tile set name box and selects all its text so typing
        /// replaces the name.
        /// </summary>
        [PluginFunction("rename_selected", "", "rename the current focused animation/auto tile set", "command")]
        public void RenameSelected()
        {
            if (AnimationsActive())
            {
                m_animationLibrary.RenameSelectedNode();
            }
            else if (AutoTilesActive())
            {
                m_autotileLibrary.RenameSelectedNode();
            }
            else if (m_nameTextBox != null)
            {
                m_ide.WindowManager.SetFocus(m_nameTextBox, true, false, false);
                m_nameTextBox.SelectAll();
            }
        }

        /// <summary>
        /// Arrow keys tell the animation panel which way to move: up and down step through
        /// animations, left and right through frames. Each of these commands requires the animation
        /// window to be active.
        /// </summary>
        [PluginFunction("prev_anim", "", "select the previous animation", "command")]
        public void Animations_ChangeFocusedAnim_Prev() { if (AnimationsActive()) { m_animations.Animations_ChangeFocusedAnim(global::Core.CoreOS.Input.Key.Up); } }

        [PluginFunction("next_anim", "", "select the next animation", "command")]
        public void Animations_ChangeFocusedAnim_Next() { if (AnimationsActive()) { m_animations.Animations_ChangeFocusedAnim(global::Core.CoreOS.Input.Key.Down); } }

        [PluginFunction("prev_anim_frame", "", "select the previous frame", "command")]
        public void Animations_ChangeFocusedFrame_Prev() { if (AnimationsActive()) { m_animations.Animations_ChangeFocusedFrame(global::Core.CoreOS.Input.Key.Left); } }

        [PluginFunction("next_anim_frame", "", "select the next frame", "command")]
        public void Animations_ChangeFocusedFrame_Next() { if (AnimationsActive()) { m_animations.Animations_ChangeFocusedFrame(global::Core.CoreOS.Input.Key.Right); } }

        [PluginFunction("move_anim_up", "", "move the current animation up", "command")]
        public void Animations_ShiftFocusedAnimation_Up() { if (AnimationsActive()) { m_animations.Animations_ShiftFocusedAnimation(global::Core.CoreOS.Input.Key.Up); } }

        [PluginFunction("move_anim_down", "", "move the current animation down", "command")]
        public void Animations_ShiftFocusedAnimation_Down() { if (AnimationsActive()) { m_animations.Animations_ShiftFocusedAnimation(global::Core.CoreOS.Input.Key.Down); } }

        [PluginFunction("move_anim_frame_left", "", "move the current animation frame left", "command")]
        public void Animations_ShiftFocusedFrame_Left() { if (AnimationsActive()) { m_animations.Animations_ShiftFocusedFrame(global::Core.CoreOS.Input.Key.Left); } }

        [PluginFunction("move_anim_frame_right", "", "move the current animation frame right", "command")]
        public void Animations_ShiftFocusedFrame_Right() { if (AnimationsActive()) { m_animations.Animations_ShiftFocusedFrame(global::Core.CoreOS.Input.Key.Right); } }

        
        /// <summary>
        /// The brush size changes only while the brush builder or a window whose parent it is is
        /// active; no bounds are checked here.
        /// </summary>
        [PluginFunction("increase_brush_size", "", "increase the brush size", "command")]
        public void BrushBuilder_IncreaseBrushSize() { if (BrushBuilderActive()) { EditingTool.BrushSize++; } }

        [PluginFunction("decrease_brush_size", "", "increase the brush size", "command")]
        public void BrushBuilder_DecreaseBrushSize() { if (BrushBuilderActive()) { EditingTool.BrushSize--; } }


        public bool BrushBuilderActive()
        {
            return IsActive(m_brushBuilderWindow);
        }

        public bool AnimationsActive()
        {
            return IsActive(m_animationWindow);
        }

        public bool AutoTilesActive()
        {
            return IsActive(m_autotileWindow);
        }

        /// <summary>
        /// A window counts as active when it is the IDE's active window or that window's parent
        /// window. A null window is never active.
        /// </summary>
        public bool IsActive(SolbeTec.GUI.Gadgets.Window _window)
        {
            GUIBase activeWindow = IDEPackage.WindowManager.ActiveWindow;
            return _window != null && (activeWindow == _window || (activeWindow != null && activeWindow.GetParentWindow() == _window));
        }

        #region IDisposable Patterns
        /// <summary>
        /// Follows the standard dispose pattern: Dispose(bool) records that disposal happened, and
        /// an explicit Dispose suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag; the check makes repeated calls do nothing further.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~TileSetEditorModule()
        {
            Dispose(false);
        }
        #endregion
        private bool disposed = false;
    }

}
