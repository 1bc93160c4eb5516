/*
 * Runs one tile set editor: a main window plus up to four child windows (properties, brush
 * builder, animation and auto-tile). Each window is built from a named layout, linked into the
 * main window's workspace chain and bound to the current GMTileSet. Initialise reads the first
 * package parameter and does one of three things: it restores from saved layout XML, follows a
 * TileSetBookmark, or opens a list of IdReferences. When the resource is missing or nothing is
 * left to open, it deactivates the module. A static OpenTileSets dictionary maps each open tile
 * set id to its module and main window, so a later request focuses the existing editor instead of
 * opening another. Commands marked with Function attributes route keyboard actions to the shared
 * editing tool or to the animation or auto-tile panel, depending on which child window is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using Core.CoreOS.Input;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.TileEditing;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
    /// <summary>
    /// One instance edits at most one tile set at a time. The TileSet property holds the current
    /// reference, and the five windows and their gadgets live in the instance fields below.
    /// </summary>
    [ModuleName("Tileset Editor", "Allows creation and editing of tilesets")]
    public class TileSetEditorModule : IModule, IDisposable, IResourceEditor
    {
        /// <summary>
        /// Package handed to Initialise; it supplies the WindowManager used for every layout, focus
        /// and chain operation, and the Params that decide what Initialise opens.
        /// </summary>
        private ModulePackage m_ide;
        /// <summary>
        /// Main editor window; null until CreateEditorWindow succeeds and set back to null by
        /// TileSetWindow_Close.
        /// </summary>
        private Window m_editorWindow;
        /// <summary>
        /// Backing field for TileSet. Assign through the property so that the resource
        /// subscriptions and window binding follow the value; only Initialise writes the field
        /// directly.
        /// </summary>
        private IdReference m_tileSet;

        #region UI Elements
        /// <summary>
        /// Panel gadgets found inside the child windows. m_macroPage, m_animations and m_autotiles
        /// are set to null when their window begins closing, which is why the commands below test
        /// AnimationsActive or AutoTilesActive before using them.
        /// </summary>
        private TileSetEditor_MacroPage m_macroPage;
        private TileSetEditor_Animations m_animations;
        private TileEditing_AnimationLibrary m_animationLibrary;
        private TileSetEditor_AutoTiling m_autotiles;
        private TileEditing_AutoTileLibrary m_autotileLibrary;

        /// <summary>
        /// Name box from the main layout; RenameSelected falls back to focusing it when neither the
        /// animation nor the auto-tile window is active.
        /// </summary>
        private TextBox m_nameTextBox;

        /// <summary>
        /// Child windows. Null means not open: each Open method creates its window only while the
        /// field is null, and SaveProjectLayout writes a "true" flag for each window that is not
        /// null.
        /// </summary>
        private Window m_propertiesWindow;
        private Window m_brushBuilderWindow;
        private Window m_animationWindow;
        private Window m_autotileWindow;

        /// <summary>
        /// Main-window buttons that open the child windows; each button is also the anchor passed
        /// to AddChainLink for its window.
        /// </summary>
        private Button m_propertiesButton;
        private Button m_brushBuilderButton;
        private Button m_animationButton;
        private Button m_autotileButton;

        /// <summary>
        /// Texture group picker from the properties window. It is reset to null when the gadget is
        /// destroyed, which turns UpdateTextureGroups into a no-op.
        /// </summary>
        private ComboBox m_comboTextureGroups;

        /// <summary>
        /// Pending confirmations for a tile width or height change. Each handler passes its own
        /// dialog as primary and the other as secondary, so opening one closes the other.
        /// </summary>
        private ConfirmDialog m_tileSizeConfirmWidth, m_tileSizeConfirmHeight;

        /// <summary>
        /// Created anew by every CreateEditorWindow call and shared with the macro page, brush
        /// settings and tool buttons; the commands null-check it because it stays null until a
        /// window is created.
        /// </summary>
        protected TileSetEditor_TileEditing EditingTool = null;

        internal const string ToolKeyboardShortcut = "tileset_editor_tools_keyboard_shortcut";
        #endregion

        /// <summary>
        /// Guards Dispose(bool) so the keyboard shortcut cleanup runs at most once.
        /// </summary>
        private bool disposed;

        public ModulePackage IDEPackage { get { return m_ide; } }

        //Module Overrides
        public ModulePackage Package { get { return m_ide; } }

        public Window EditorWindow { get { return m_editorWindow; } }

        /// <summary>
        /// One-element array holding the current TileSet, which is null after the editor closes or
        /// its resource is deleted.
        /// </summary>
        public IReadOnlyList<IdReference> GetResourceIds() => new IdReference[] { TileSet };

        /// <summary>
        /// The same command string is used for layout saving, bookmark type registration and the
        /// re-dispatch of extra tile sets in Initialise.
        /// </summary>
        public string OpenCommand
        {
            get { return "open_tileset_editor"; }
        }

        //Tileset Editor Stuff
        public IdReference TileSet
        {
            get { return m_tileSet; }
            // Order matters: detach from the old resource, store the new value, attach to it, then
            // rebind the main window and refresh the title. Assigning the same value detaches and
            // reattaches the same handlers. Assigning null leaves the main window unbound.
            set
            {
                // Detaching first stops the previous resource from calling TileSet_Changed or
                // TileSet_Deleted on an editor that no longer shows it.
                if (m_tileSet != null)
                {
                    m_tileSet.resource.StopWatchingForChange(TileSet_Changed);
                    m_tileSet.resource.OnDeleted -= TileSet_Deleted;
                }

                m_tileSet = value;

                if (m_tileSet != null)
                {
                    m_tileSet.resource.StartWatchingForChange(TileSet_Changed);
                    m_tileSet.resource.OnDeleted += TileSet_Deleted;
                }

                // CreateEditorWindow assigns m_editorWindow before setting TileSet, so on first
                // open this branch binds the fresh window; during close TileSetWindow_Close clears
                // TileSet before clearing the window so that the unbind still reaches it.
                if (m_editorWindow != null)
                {
                    m_editorWindow.UnbindModelObject();
                    if (m_tileSet != null)
                    {
                        m_editorWindow.BindModelObject(TileSetResource);
                    }
                }

                UpdateWindowTitle();
            }
        }

        /// <summary>
        /// Null when no tile set is assigned or the resource is not a GMTileSet. Methods such as
        /// SaveProjectLayout, UpdateTextureGroups and the tile size handlers dereference it
        /// directly and expect a tile set to be assigned.
        /// </summary>
        internal GMTileSet TileSetResource
        {
            get { return ((TileSet != null) ? TileSet.resource : null) as GMTileSet; }
        }

        /// <summary>
        /// Static, so every open editor shares one settings object; PluginInitialised loads it and
        /// reloads it whenever a "Tile Sets Editor" preference changes.
        /// </summary>
        public static global::TileSetEditor_Settings TileSetEditorSettings { get; private set; }


        //External functions
        public void UpdateBrush(TileBrush _brush)
        {
            // Forwards the brush only while the brush builder is open, because the macro page
            // exists only inside that window.
            if (m_macroPage != null)
                m_macroPage.UpdateBrush(_brush);
        }

        //Serializing
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            // Writes a TileSetEditor element: the tileset name under the tilesetId attribute, one
            // "true"/"false" flag per child window, and, when a chain exists, a WorkspaceChain
            // child. LoadProjectLayout and CreateEditorWindow read these names back.
            XmlElement editorNode = _xmlDoc.CreateElement("TileSetEditor");
            _layoutNode.AppendChild(editorNode);
            // The name, not the id, is stored; LoadProjectLayout therefore resolves the resource
            // by name.
            editorNode.SetAttribute("tilesetId", TileSetResource.name);
            editorNode.SetAttribute("properties", m_propertiesWindow != null ? "true" : "false");
            editorNode.SetAttribute("brushbuilder", m_brushBuilderWindow != null ? "true" : "false");
            editorNode.SetAttribute("animation", m_animationWindow != null ? "true" : "false");
            editorNode.SetAttribute("autotile", m_autotileWindow != null ? "true" : "false");

            // When the main window has no parent chain, no WorkspaceChain child is written and
            // restore later skips chain layout.
            WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_editorWindow);
            if (chain != null)
            {
                WorkspaceChainInfo info = new WorkspaceChainInfo(chain, "WorkspaceChain");
                info.SaveLayout(_xmlDoc, editorNode);
            }
        }

        /// <summary>
        /// Does not create a window immediately. It waits for the IDE to finish restoring the whole
        /// layout, then looks the tileset up by name and builds the editor in the workspace that
        /// was current when loading began.
        /// </summary>
        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            string tileSetName = _xmlNode.Attributes["tilesetId"]?.Value;

            TabItem workspace = m_ide.WindowManager.CurrentWorkspace;

            // Declared before assignment so the lambda can set its own variable to null; the
            // project-closed handler reads that variable to tell whether the restore already ran.
            Action onCompleteRestore = null;
            onCompleteRestore = () =>
            {
                // RemoveThis runs first so this handler fires only once, even though it stays
                // reachable through the captured variable.
                IDE.OnCompleteLayoutRestore.RemoveThis();

                // Example: a saved tilesetId of "ts_walls" finds the GMTileSet named "ts_walls".
                // If it was renamed or removed since the save, the lookup fails and the module
                // deactivates instead of opening an empty editor.
                GMTileSet tileset = ResourcesHelper.RetrieveResourceByName(tileSetName) as GMTileSet;
                if (tileset != null)
                {
                    // The workspace captured at load time is used, so the editor returns to the
                    // tab it was saved in even if another tab is current when restore completes.
                    CreateEditorWindow(tileset.id, workspace, _xmlNode);
                }
                else
                {
                    //Resource not found so disable this editor
                    PluginManager.DeactivatePlugin(GetType(), this);
                }

                //so this isn't called on project close
                onCompleteRestore = null;
            };
            IDE.OnCompleteLayoutRestore += onCompleteRestore;

            // If the project closes before layout restore completes, the pending restore handler
            // is removed so it cannot open this editor on a later restore. If restore already ran,
            // the variable is null and nothing else happens.
            IDE.OnProjectClosed += () =>
            {
                IDE.OnProjectClosed.RemoveThis();

                if (onCompleteRestore != null)
                {
                    IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                    onCompleteRestore = null;
                }
            };
        }

        //UI functions
        //Event catching
        private void TileSetWindow_Destroyed(GUIBase _sender)
        {
            // Destruction takes the same cleanup path as an ordinary close.
            TileSetWindow_Close();
        }

        //Closing the layout
        private void TileSetWindow_Close()
        {
            if (m_editorWindow != null)
            {
                m_editorWindow.OnDestroyed -= TileSetWindow_Destroyed;
            }

            // The dictionary is keyed by tile set id, so the entry is found by its window.
            // Removing during enumeration is allowed here only because the loop breaks immediately
            // afterwards.
            foreach (var pair in OpenTileSets)
            {
                if (pair.Value.Value == m_editorWindow)
                {
                    OpenTileSets.Remove(pair.Key);
                    break;
                }
            }

            // Clearing TileSet before the window field lets the setter unbind the still-referenced
            // window and detach the resource handlers.
            TileSet = null;
            m_editorWindow = null;
            // The module deactivates itself; a later open goes through Initialise again.
            PluginManager.DeactivatePlugin(GetType(), this);
        }

        //Resource events
        private void TileSet_Changed(object _sender, string _property)
        {
            // Events from any other object, or arriving after the main window is gone, are
            // ignored. Only "name" and "textureGroupId" cause updates; other property names fall
            // through the switch.
            if (_sender != null && _sender == TileSetResource && m_editorWindow != null)
            {
                switch (_property)
                {
                    case "name":
                        UpdateWindowTitle();
                        break;

                    case "textureGroupId":
                        UpdateTextureGroups();
                        break;
                }
            }
        }

        /// <summary>
        /// Clears TileSet first so the deleted resource's handlers are detached and the window
        /// unbound, then force-closes the window; its OnCloseBegin handler then runs
        /// TileSetWindow_Close.
        /// </summary>
        private void TileSet_Deleted(object _sender)
        {
            if (_sender == TileSetResource)
            {
                TileSet = null;
                m_editorWindow.Close(eWindowCloseReason.FORCE_CLOSE);
            }
        }

        private void UpdateWindowTitle()
        {
            if (m_editorWindow != null && TileSetResource != null)
            {
                // Only the localisation arguments change: the title text comes from the layout and
                // receives the tileset name as its argument.
                m_editorWindow.WindowTitleBar.LocalisationArguments = new[] { TileSetResource.name };
            }
        }

        /// <summary>
        /// Builds the main window and returns it. If the layout does not produce a Window first, it
        /// returns m_editorWindow unchanged, which may be null. With _xmlNode it restores the chain
        /// layout and reopens flagged child windows. Without it, it opens the properties window
        /// (unless _openPropertiesWindow is false) and focuses either the main window or the window
        /// named by _bookmark. It ends by registering the editor in OpenTileSets.
        /// </summary>
        private Window CreateEditorWindow(IdReference _resource, TabItem _workspace, XmlNode _xmlNode = null, TileSetBookmark _bookmark = null, bool _openPropertiesWindow = true)
        {
            // A fresh editing tool is made on every call, before the layout check.
            EditingTool = new TileSetEditor_TileEditing(this);

            List<IGadget> window = m_ide.WindowManager.CreateLayout("TileSetEditor");
            // CreateLayout returns the layout's gadgets; only the first is used, and it must be a
            // Window.
            if (window == null || window[0] as Window == null)
            {
                return m_editorWindow;
            }

            m_editorWindow = window[0] as Window;

            // Assigned after m_editorWindow so the setter binds the new window and sets its title.
            TileSet = _resource;

            // The window becomes a chain root in the target workspace before any saved chain is
            // restored, because the restore below looks that chain up.
            m_ide.WindowManager.AddChainRoot(m_editorWindow, _workspace);
            m_editorWindow.OnDestroyed += TileSetWindow_Destroyed;
            // Both the start of closing and destruction lead to TileSetWindow_Close.
            m_editorWindow.OnCloseBegin += TileSetWindow_Close;

            if (_xmlNode != null)
            {
                // This is the WorkspaceChain child that SaveProjectLayout writes when the window
                // had a parent chain.
                XmlNode windowChainNode = _xmlNode.SelectSingleNode("WorkspaceChain");
                if (windowChainNode != null)
                {
                    WorkspaceChainInfo layout = new WorkspaceChainInfo("WorkspaceChain");
                    layout.LoadLayout(windowChainNode);

                    // Relies on the chain that AddChainRoot created above.
                    m_ide.WindowManager.FindParentChain(m_editorWindow).RestoreWorkspaceChainInfo(layout);
                }
            }


            //find gadgets
            m_nameTextBox = m_editorWindow.FindGadget<TextBox>("name_textbox", true);

            // Each button is optional in the layout. When present, its click opens the matching
            // window with focus, and it is registered for a keyboard shortcut in the "Tileset
            // Editor" group with this module as owner; Dispose removes all such registrations for
            // the module.
            m_propertiesButton = m_editorWindow.FindGadget<Button>("tileset_properties", true);
            if (m_propertiesButton != null)
            {
                m_propertiesButton.OnButtonClick += () => { OpenPropertiesWindow(true); };
                KeyboardShortcutManager.RegisterButton("Tileset Editor", "open_tileset_properties", m_propertiesButton, this);
            }

            m_brushBuilderButton = m_editorWindow.FindGadget<Button>("tileset_scratchpad", true);
            if (m_brushBuilderButton != null)
            {
                m_brushBuilderButton.OnButtonClick += () => { OpenBrushBuilderWindow(true); };
                KeyboardShortcutManager.RegisterButton("Tileset Editor", "open_brush_builder", m_brushBuilderButton, this);
            }

            m_animationButton = m_editorWindow.FindGadget<Button>("tileset_animation", true);
            if (m_animationButton != null)
            {
                m_animationButton.OnButtonClick += () => { OpenAnimationWindow(true); };
                KeyboardShortcutManager.RegisterButton("Tileset Editor", "open_tile_animation", m_animationButton, this);
            }

            m_autotileButton = m_editorWindow.FindGadget<Button>("tileset_autotile", true);
            if (m_autotileButton != null)
            {
                m_autotileButton.OnButtonClick += () => { OpenAutoTileWindow(true); };

                KeyboardShortcutManager.RegisterButton("Tileset Editor", "open_auto_tiling", m_autotileButton, this);
            }

            // From here on, SaveProjectLayout is called whenever the project layout is saved; the
            // bookmark type is registered under the same command name.
            ProjectLayout.RegisterForSave(m_editorWindow, this, SaveProjectLayout, "open_tileset_editor");
            Command.execute("register_bookmark_type", this, "open_tileset_editor");


            // Applies any active bookmark whose tile set and window kind match, using the
            // predicate in ApplyBookmark.
            ApplyBookmark(m_editorWindow, eTileSetEditorWindow.Main);

            // A new open, as opposed to a layout restore. The properties window opens without
            // taking focus. With no bookmark the main window gets focus; otherwise the window the
            // bookmark names is opened and focused.
            if (_xmlNode == null)
            {
                if (_openPropertiesWindow)
                {
                    OpenPropertiesWindow(false);
                }

                if (_bookmark == null)
                {
                    m_ide.WindowManager.SetFocus(m_editorWindow, true, false, true);
                    m_ide.WindowManager.PanToGadget(m_editorWindow);
                }
                else
                {
                    OpenEditorWindow(_bookmark.TileSetWindow);
                }
            }
            else
            {
                // Restore other child windows
                if (_xmlNode.Attributes["properties"] != null && _xmlNode.Attributes["properties"].Value == "true")
                    OpenPropertiesWindow(false);
                if (_xmlNode.Attributes["brushbuilder"] != null && _xmlNode.Attributes["brushbuilder"].Value == "true")
                    OpenBrushBuilderWindow(false);
                if (_xmlNode.Attributes["animation"] != null && _xmlNode.Attributes["animation"].Value == "true")
                    OpenAnimationWindow(false);
                if (_xmlNode.Attributes["autotile"] != null && _xmlNode.Attributes["autotile"].Value == "true")
                    OpenAutoTileWindow(false);
            }

            // Dictionary.Add throws if the id is already registered. Initialise and GetBookmark
            // look the id up first and reuse the existing editor instead of calling this method.
            OpenTileSets.Add(TileSetResource.id, new KeyValuePair<TileSetEditorModule, Window>(this, m_editorWindow));
            return m_editorWindow;
        }

        private void ApplyBookmark(Window _window, eTileSetEditorWindow _windowType)
        {
            // A bookmark matches only when both its tile set and its window kind equal this
            // editor's, so a bookmark on the animation window is not applied to the properties
            // window.
            BookmarkManager.ApplyActiveBookmarks<TileSetBookmark>(_window, (bm) => { var tp = bm as TileSetBookmark; return tp.TileSetId == TileSet && tp.TileSetWindow == _windowType; });
        }
        private void OnConfigChanging(string _newcfg, string _oldcfg)
        {

        }

        private void OnConfigChanged(string _newCfg, string _oldCfg)
        {
        }

        /// <summary>
        /// Reacts only to the "textureGroups" property; any other property name is ignored.
        /// </summary>
        private void GraphicsOptions_Changed(object _sender, string _propertyname)
        {
            if (_propertyname == "textureGroups")
            {
                UpdateTextureGroups();
            }
        }

        /// <summary>
        /// Rebuilds the texture group list from ProjectInfo.Current and shows the entry matching
        /// the tileset's textureGroupId. If no group matches, the displayed item is left as it was.
        /// </summary>
        private void UpdateTextureGroups()
        {
            if (m_comboTextureGroups == null)
            {
                return;
            }

            m_comboTextureGroups.SelectionListBox.RemoveAllListItems(false);

            foreach (GMTextureGroup textureGroup in ProjectInfo.Current.TextureGroups)
            {
                GUIBase newItem = CreateNewTextureGroupItem(textureGroup.id);
                m_comboTextureGroups.AddItem(newItem);
                if (textureGroup.id == TileSetResource.textureGroupId)
                {
                    // The selection handler is detached while the display item is set
                    // programmatically. If SetDisplayGadget raises OnSelectionChange, this keeps a
                    // refresh from recording an undoable texture group change.
                    m_comboTextureGroups.OnSelectionChange -= TextureGroupSelected;
                    m_comboTextureGroups.SetDisplayGadget(newItem);
                    m_comboTextureGroups.OnSelectionChange += TextureGroupSelected;
                }
            }
        }

        private GUIBase CreateNewTextureGroupItem(IdReference _textureGroup)
        {
            // Each entry reuses the sprite editor's item layout and is bound to the group resource
            // for display. Tag keeps the IdReference that TextureGroupSelected assigns to the
            // tileset.
            GUIBase item = (GUIBase)m_ide.WindowManager.CreateLayout("SpriteEditor_TextureGroup_Item")[0];
            item.BindModelObject(_textureGroup.resource);
            item.Tag = _textureGroup;
            return item;
        }

        /// <summary>
        /// Creates the properties window at most once. It wires the tile size boxes, the texture
        /// group picker, the sprite filters and the project event subscriptions. When _focus is
        /// true, it then focuses the window, whether new or already open.
        /// </summary>
        private void OpenPropertiesWindow(bool _focus)
        {
            if (m_propertiesWindow == null)
            {
                List<IGadget> viewWindows = IDEPackage.WindowManager.CreateLayout("TileSetEditor_Properties");
                // If the layout yields nothing, the method returns before the focus step, and
                // nothing is opened.
                if (viewWindows == null || viewWindows.Count == 0)
                {
                    return;
                }

                m_propertiesWindow = viewWindows[0] as Window;

                if (m_propertiesWindow != null)
                {
                    ApplyBookmark(m_propertiesWindow, eTileSetEditorWindow.Properties);

                    NumericTextBox tilewidth = m_propertiesWindow.FindGadget<NumericTextBox>("tile_width", true);
                    NumericTextBox tileheight = m_propertiesWindow.FindGadget<NumericTextBox>("tile_height", true);

                    m_comboTextureGroups = m_propertiesWindow.FindGadget<ComboBox>("combo_texturegroup", true);
                    if (m_comboTextureGroups != null)
                    {
                        UpdateTextureGroups();

                        // Clearing the field on destruction stops later texture group events from
                        // touching a dead combo box.
                        m_comboTextureGroups.OnDestroyed += (GUIBase _gadget) => { m_comboTextureGroups = null; };

                        // Removing before adding keeps the handler from being attached twice.
                        m_comboTextureGroups.OnSelectionChange -= TextureGroupSelected;
                        m_comboTextureGroups.OnSelectionChange += TextureGroupSelected;
                    }

                    if (tilewidth != null)
                    {
                        tilewidth.GUIFlags |= eGUIFlags.INPUT_TEXT_PRIMARY_INPUT;

                        // Only a real change is processed. Growing the width runs the room check
                        // first, and affected rooms need confirmation. Shrinking passes a null
                        // list, so the change is applied at once as an undoable action. Example:
                        // 16 to 32 checks the rooms, while 32 to 16 applies directly.
                        tilewidth.OnInputComplete += (_value) =>
                        {
                            int newwidth = (int)tilewidth.Value;
                            if (newwidth != TileSetResource.tileWidth)
                            {
                                List<GMRoom> affectedRooms = newwidth > TileSetResource.tileWidth ? CheckTileSizeAgainstRooms(newwidth, TileSetResource.tileHeight) : null;
                                // The width dialog is passed as primary and the height dialog as
                                // secondary, so a pending height confirmation is closed when a
                                // width confirmation opens.
                                CheckTileSizeResult("tile width altered", affectedRooms, () =>
                                {
                                    TileSetResource.tileWidth = newwidth;
                                },
                                () =>
                                {
                                    // Cancelling puts the box back to the value still stored on
                                    // the resource.
                                    tilewidth.Value = TileSetResource.tileWidth;
                                }, ref m_tileSizeConfirmWidth,
                                ref m_tileSizeConfirmHeight,
                                tilewidth);
                            }
                        };
                    }

                    if (tileheight != null)
                    {
                        tileheight.GUIFlags |= eGUIFlags.INPUT_TEXT_PRIMARY_INPUT;

                        tileheight.OnInputComplete += (_value) =>
                        {
                            int newheight = (int)tileheight.Value;
                            if (newheight != TileSetResource.tileHeight)
                            {
                                // The same rule as for width, with the current width held fixed
                                // while the taller height is tested against the rooms.
                                List<GMRoom> affectedRooms = newheight > TileSetResource.tileHeight ? CheckTileSizeAgainstRooms(TileSetResource.tileWidth, newheight) : null;
                                CheckTileSizeResult("tile height altered", affectedRooms, () =>
                                {
                                    TileSetResource.tileHeight = newheight;
                                },
                                () =>
                                {
                                    tileheight.Value = TileSetResource.tileHeight;
                                }, ref m_tileSizeConfirmHeight, ref m_tileSizeConfirmWidth, tileheight);
                            }
                        };
                    }

                    // Links the window into the chain behind the properties button.
                    IDEPackage.WindowManager.AddChainLink(m_propertiesButton, m_propertiesWindow, null);

                    // When closing starts, the window field is cleared, pending tile size
                    // confirmations are closed, and the project handlers added below are removed.
                    m_propertiesWindow.OnCloseBegin += () =>
                    {
                        m_propertiesWindow.OnCloseBegin.RemoveThis();
                        m_propertiesWindow = null;

                        if (m_tileSizeConfirmHeight != null)
                        {
                            m_tileSizeConfirmHeight.Close();
                        }
                        if (m_tileSizeConfirmWidth != null)
                        {
                            m_tileSizeConfirmWidth.Close();
                        }

                        // TileSetResource can be null here if the tileset was deleted first, so
                        // the project lookup is guarded.
                        GMProject project = TileSetResource?.project.resource as GMProject;
                        if (project != null)
                        {
                            project.OnResourceAdded -= Proj_OnResourceAdded;
                            project.OnResourceRemoved -= Proj_OnResourceAdded;
                            project.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
                        }
                    };
                    // The same cleanup when the window is destroyed. The field is cleared only if
                    // it still refers to this window, because a newer properties window may
                    // already be stored there.
                    m_propertiesWindow.OnDestroyed += _destroy =>
                    {
                        if (m_propertiesWindow == _destroy)
                        {
                            m_propertiesWindow = null;
                        }

                        if (m_tileSizeConfirmHeight != null)
                        {
                            m_tileSizeConfirmHeight.Close();
                        }
                        if (m_tileSizeConfirmWidth != null)
                        {
                            m_tileSizeConfirmWidth.Close();
                        }

                        GMProject project = TileSetResource?.project.resource as GMProject;
                        if (project != null)
                        {
                            project.OnResourceAdded -= Proj_OnResourceAdded;
                            project.OnResourceRemoved -= Proj_OnResourceAdded;
                            project.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
                        }
                    };

                    m_propertiesWindow.BindModelObject(TileSetResource);

                    ResourceButton spriteSelect = m_propertiesWindow.FindGadget<ResourceButton>("sprite_select_button", true);
                    ResourceDropPanel spriteSelectPanel = m_propertiesWindow.FindGadget<ResourceDropPanel>("select_sprite", true);

                    // Limits the drop panel to GMSprite resources; the function below narrows
                    // further by sprite type.
                    spriteSelectPanel.ResourceFilter = new[] { typeof(GMSprite) };

                    // Returns true for anything that is not a GMSprite of type VECTOR or BITMAP,
                    // and false for those two types. The same function is given to both the button
                    // and the drop panel so they agree.
                    Func<IdReference, bool> filterFunc = _res =>
                    {
                        GMSprite sprite = _res.resource as GMSprite;
                        if (sprite == null || (sprite.type != eGMSpriteType.VECTOR && sprite.type != eGMSpriteType.BITMAP))
                        {
                            return true;
                        }

                        return false;
                    };

                    if (spriteSelect != null)
                        spriteSelect.FilterFunction = filterFunc;

                    if (spriteSelectPanel != null)
                        spriteSelectPanel.FilterFunction = filterFunc;

                    // These subscriptions keep the texture group list current while the window is
                    // open; both close paths above remove them.
                    GMProject proj = TileSetResource.project.resource as GMProject;
                    proj.OnResourceAdded += Proj_OnResourceAdded;
                    proj.OnResourceRemoved += Proj_OnResourceAdded;
                    proj.OnActiveConfigChanged += Project_OnActiveConfigChanged;
                }
            }

            // Runs for both a newly created and an already open window; a failed creation leaves
            // the field null and skips focusing.
            if (m_propertiesWindow != null & _focus)
            {
                IDEPackage.WindowManager.SetFocus(m_propertiesWindow, true, false, true);
                IDEPackage.WindowManager.PanToGadget(m_propertiesWindow);
            }
        }

        /// <summary>
        /// Attached to both resource added and resource removed; it refreshes the list only when
        /// the resource is a texture group.
        /// </summary>
        private void Proj_OnResourceAdded(IdReference _id)
        {
            if (_id.resource is GMTextureGroup)
            {
                UpdateTextureGroups();
            }
        }

        /// <summary>
        /// Any change of active config refreshes the texture group list.
        /// </summary>
        private void Project_OnActiveConfigChanged(string _newConfig)
        {
            UpdateTextureGroups();
        }

        /// <summary>
        /// Records the change as an undoable action on the tileset, using the IdReference stored in
        /// the chosen item's Tag. It does nothing once the editor has no tile set.
        /// </summary>
        private void TextureGroupSelected(GUIBase _selection)
        {
            if (m_tileSet == null)
            {
                return;
            }

            UndoManager.DoUndoableAction("Changed tile set texture group", TileSetResource, () => { TileSetResource.textureGroupId = (IdReference)_selection.Tag; });
        }

        /// <summary>
        /// With no affected rooms (null or empty), _apply runs at once as an undoable action.
        /// Otherwise any open size dialogs are closed and an OK/Cancel dialog lists the rooms. OK
        /// applies the change through the undo manager, any other result runs _cancel, and in both
        /// cases focus returns to _focusGadget. Because the dialogs are passed by ref, the new
        /// dialog is stored in the module's field for later closing.
        /// </summary>
        protected void CheckTileSizeResult(string _action, List<GMRoom> _affectedRooms, Action _apply, Action _cancel, ref ConfirmDialog _primaryConfirm, ref ConfirmDialog _secondaryConfirm, GUIBase _focusGadget)
        {
            if (_affectedRooms == null || _affectedRooms.Count == 0)
            {
                UndoManager.DoUndoableAction(_action, TileSetResource, _apply);
                return;
            }

            // The primary dialog is closed normally, while the other one is force-closed.
            if (_primaryConfirm != null)
            {
                _primaryConfirm.Close();
            }
            if (_secondaryConfirm != null)
            {
                _secondaryConfirm.Close(eWindowCloseReason.FORCE_CLOSE);
            }

            _primaryConfirm = ConfirmDialog.ShowDialog("OKCancelDialog", (_result) =>
            {
                IDEPackage.WindowManager.SetFocus(_focusGadget, true, false, true);

                if (_result == ConfirmDialog.eResult.OK)
                {
                    UndoManager.DoUndoableAction(_action, TileSetResource, _apply);
                }
                else
                {
                    _cancel();
                }
            }, "TileSetEditor_WarningRoomTileLayersAffected", null, "cloud.Tile Sets Editor.Confirm Dialogs.tileSizeChangeConfirm", true, -1, null, false);

            // The caption is filled in only when the dialog was created.
            if (_primaryConfirm != null)
            {
                // Builds a comma-separated list. Example: rooms "rm_a" and "rm_b" give "rm_a,
                // rm_b, ", and TrimEnd leaves "rm_a, rm_b". TrimEnd also removes any trailing
                // spaces or commas in the last room's own name.
                string caption = "";
                foreach (GMRoom room in _affectedRooms)
                {
                    caption += room.name + ", ";
                }
                caption = caption.TrimEnd(' ', ',');
                _primaryConfirm.SetLocalisationArguments(new[] { caption});
                _primaryConfirm.StyleName = "tileset_confirm_size";
            }
        }

        /// <summary>
        /// Returns every room in which at least one tile would lie outside the room at the proposed
        /// tile size. The list is empty, never null, when no room qualifies.
        /// </summary>
        protected List<GMRoom> CheckTileSizeAgainstRooms(int _width, int _height)
        {
            IEnumerable<GMRoom> rooms = ResourcesHelper.RetrieveResourceListByType<GMRoom>();

            List<GMRoom> affectedRooms = new List<GMRoom>();

            foreach (GMRoom room in rooms)
            {
                if (CheckTileSizeAgainstRoom(_width, _height, room))
                {
                    affectedRooms.Add(room);
                }
            }

            return affectedRooms;
        }

        /// <summary>
        /// For each tile layer, sublayers included, that uses this tileset, it works out how many
        /// tiles of the new size fit across and down the room. Any nonzero tile index beyond those
        /// columns or rows marks the room. Example: a 100x80 room at 32x32 fits ceil(3.125)=4
        /// columns and ceil(2.5)=3 rows, so a tile in column 4 or row 3 of the layer's grid returns
        /// true. Index 0 is not counted.
        /// </summary>
        protected bool CheckTileSizeAgainstRoom(int _width, int _height, GMRoom _room)
        {
            foreach (GMRTileLayer tileLayer in _room.layers.RetrieveAllSubLayers().OfType<GMRTileLayer>())
            {
                if (tileLayer.tilesetId == TileSet)
                {
                    // A width or height of 0 or less yields 0, so every nonzero tile in the layer
                    // counts.
                    int maxTileX = _width > 0 ? (int)Math.Ceiling((float)_room.roomSettings.Width / _width) : 0;
                    int maxTileY = _height > 0 ? (int)Math.Ceiling((float)_room.roomSettings.Height / _height) : 0;

                    bool exitLoop = false;

                    for (int x = maxTileX; x < tileLayer.tiles.Width && !exitLoop; x++)
                    {
                        for (int y = 0; y < tileLayer.tiles.Height; y++)
                        {
                            if (tileLayer.tiles.GetTileIndex(x, y) > 0)
                            {
                                return true;
                            }
                        }
                    }

                    // Rows are checked across the full width, so a tile past both limits is found
                    // by whichever loop reaches it first.
                    for (int y = maxTileY; y < tileLayer.tiles.Height && !exitLoop; y++)
                    {
                        for (int x = 0; x < tileLayer.tiles.Width; x++)
                        {
                            if (tileLayer.tiles.GetTileIndex(x, y) > 0)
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
        /// Creates the brush builder window at most once. It adds the tool buttons, hands the
        /// shared EditingTool to the macro page and brush settings, and makes the library panels'
        /// user buttons open the animation and auto-tile windows.
        /// </summary>
        private void OpenBrushBuilderWindow(bool _focus)
        {
            if (m_brushBuilderWindow == null)
            {
                List<IGadget> toolsWindows = IDEPackage.WindowManager.CreateLayout("TileSetEditor_Scratchpad");
                if (toolsWindows == null || toolsWindows.Count == 0)
                {
                    return;
                }

                m_brushBuilderWindow = toolsWindows[0] as Window;

                if (m_brushBuilderWindow != null)
                {
                    ApplyBookmark(m_brushBuilderWindow, eTileSetEditorWindow.BrushBuilder);

                    StackPanel toolControllPanel = m_brushBuilderWindow.FindGadget<StackPanel>("control_panel", true);
                    if (toolControllPanel != null)
                    {
                        InstantiateToolButtons(toolControllPanel);
                    }

                    m_macroPage = m_brushBuilderWindow.FindGadget<TileSetEditor_MacroPage>("macro_page", true);
                    TileEditing_BrushSettings brushSettings = m_brushBuilderWindow.FindGadget<TileEditing_BrushSettings>("brush_settings", true);
                    Window autoTileLibrary = m_brushBuilderWindow.FindGadget<Window>("auto_tile_library_panel", true);
                    Window animationLibrary = m_brushBuilderWindow.FindGadget<Window>("animation_library_panel", true);

                    if (m_macroPage != null)
                    {
                        // The editing tool is assigned before InitGadgetCallbacks, so the
                        // callbacks it sets up can reach the tool.
                        m_macroPage.EditingTool = EditingTool;
                        m_macroPage.InitGadgetCallbacks();
                    }

                    if (brushSettings != null)
                    {
                        brushSettings.EditingTool = EditingTool;
                    }

                    if (autoTileLibrary != null && autoTileLibrary.UserButton != null)
                    {
                        autoTileLibrary.UserButton.OnButtonClick += () => { OpenAutoTileWindow(true); };
                    }

                    if (animationLibrary != null && animationLibrary.UserButton != null)
                    {
                        animationLibrary.UserButton.OnButtonClick += () => { OpenAnimationWindow(true); };
                    }

                    m_brushBuilderWindow.BindModelObject(TileSetResource);

                    IDEPackage.WindowManager.AddChainLink(m_brushBuilderButton, m_brushBuilderWindow, null);

                    // Tool shortcuts are unregistered when closing starts, and the window and
                    // macro page fields are cleared, so UpdateBrush and BrushBuilderActive see the
                    // builder as closed.
                    m_brushBuilderWindow.OnCloseBegin += () =>
                    {
                        UnregisterToolButtons();
                        m_brushBuilderWindow.OnCloseBegin.RemoveThis();
                        m_brushBuilderWindow = null;
                        m_macroPage = null;
                    };
                }
            }

            if (m_brushBuilderWindow != null & _focus)
            {
                IDEPackage.WindowManager.SetFocus(m_brushBuilderWindow, true, false, true);
                IDEPackage.WindowManager.PanToGadget(m_brushBuilderWindow);
            }
        }

        /// <summary>
        /// Creates the animation window at most once and connects its tile display, animation
        /// panel, animation library and the frame and tile labels.
        /// </summary>
        private void OpenAnimationWindow(bool _focus)
        {
            if (m_animationWindow == null)
            {
                List<IGadget> animationsWindows = IDEPackage.WindowManager.CreateLayout("TileSetEditor_Animations");
                if (animationsWindows == null || animationsWindows.Count == 0)
                {
                    return;
                }

                m_animationWindow = animationsWindows[0] as Window;

                if (m_animationWindow != null)
                {
                    ApplyBookmark(m_animationWindow, eTileSetEditorWindow.Animation);

                    //Animations
                    m_animations = m_animationWindow.FindGadget<TileSetEditor_Animations>("animation_panel", true);
                    if (m_animations != null)
                    {
                        // The library and label wiring below happens only when both the animation
                        // panel and the tile display panel exist.
                        RoomEditor_TileDisplay tileDisplay = m_animationWindow.FindGadget<RoomEditor_TileDisplay>("tile_display_panel", true);
                        if (tileDisplay != null)
                        {
                            // Only the mouse release passes the tile to the animation panel; press
                            // events are ignored.
                            tileDisplay.OnMouseSelectTile += (uint _tileValue, bool _mouseRelease) =>
                            {
                                if (_mouseRelease)
                                {
                                    m_animations.MouseUpTile(_tileValue);
                                }
                            };

                            Label frame = m_animationWindow.FindGadget<Label>("frame_index", true);
                            Label tile = m_animationWindow.FindGadget<Label>("tile_index", true);

                            //find the animation library
                            m_animationLibrary = m_animationWindow.FindGadget<TileEditing_AnimationLibrary>("animation_library", true);
                            if (m_animationLibrary != null)
                            {
                                m_animationLibrary.OnSelectedNodesChanged += (_nodes) =>
                                {
                                    // The first selected node's Tag gives the animation; an empty
                                    // or null selection, or a Tag of another type, passes null to
                                    // the panel.
                                    GMTileAnimation anim = (_nodes != null && _nodes.Count > 0) ? _nodes[0].Tag as GMTileAnimation : null;
                                    m_animations.SelectAnimation(anim);
                                };
                            }

                            // Keeps the labels and the library in step with the panel. A negative
                            // frame or tile index, such as -1, still shows as text but disables
                            // the label.
                            m_animations.OnFrameSelected += (GMTileAnimation _anim, int _frame, int _tile) =>
                            {
                                if (frame != null)
                                {
                                    frame.Caption = _frame.ToString();
                                    frame.RequestDisabled = _frame < 0;
                                }
                                if (tile != null)
                                {
                                    tile.Caption = _tile.ToString();
                                    tile.RequestDisabled = _tile < 0;
                                }

                                if (m_animationLibrary != null)
                                {
                                    m_animationLibrary.SelectNode(_anim);
                                }
                            };
                        }
                    }

                    m_animationWindow.BindModelObject(TileSetResource);

                    IDEPackage.WindowManager.AddChainLink(m_animationButton, m_animationWindow, null);

                    // Closing clears the window and panel fields; the library field keeps its last
                    // value.
                    m_animationWindow.OnCloseBegin += () =>
                    {
                        m_animationWindow.OnCloseBegin.RemoveThis();
                        m_animationWindow = null;
                        m_animations = null;
                    };
                }
            }

            if (m_animationWindow != null & _focus)
            {
                IDEPackage.WindowManager.SetFocus(m_animationWindow, true, false, true);
                IDEPackage.WindowManager.PanToGadget(m_animationWindow);
            }
        }

        /// <summary>
        /// Creates the auto-tile window at most once and connects its tile display, auto-tile grid
        /// and library in both directions.
        /// </summary>
        private void OpenAutoTileWindow(bool _focus)
        {
            if (m_autotileWindow == null)
            {
                List<IGadget> autotileWindows = IDEPackage.WindowManager.CreateLayout("TileSetEditor_AutoTiles");
                if (autotileWindows == null || autotileWindows.Count == 0)
                    return;

                m_autotileWindow = autotileWindows[0] as Window;

                if (m_autotileWindow != null)
                {
                    ApplyBookmark(m_autotileWindow, eTileSetEditorWindow.AutoTile);

                    m_autotiles = m_autotileWindow.FindGadget<TileSetEditor_AutoTiling>("autotile_grid", true);
                    if (m_autotiles != null)
                    {
                        RoomEditor_TileDisplay tileDisplay = m_autotileWindow.FindGadget<RoomEditor_TileDisplay>("tile_display_panel", true);
                        if (tileDisplay != null)
                        {
                            // As in the animation window, only the mouse release is passed on.
                            tileDisplay.OnMouseSelectTile += (uint _tileValue, bool _mouseRelease) =>
                            {
                                if (_mouseRelease)
                                {
                                    m_autotiles.MouseUpOnTileDisplay(_tileValue);
                                }
                            };
                        }
                    }

                    m_autotileLibrary = m_autotileWindow.FindGadget<TileEditing_AutoTileLibrary>("autotile_library", true);
                    if (m_autotileLibrary != null)
                    {
                        m_autotileLibrary.OnSelectedNodesChanged += (_nodes) =>
                        {
                            // The first selected node's Tag gives the auto-tile set; no selection,
                            // or a Tag of another type, passes null.
                            GMAutoTileSet autotileSet = (_nodes != null && _nodes.Count > 0) ? _nodes[0].Tag as GMAutoTileSet : null;
                            m_autotiles.SelectAutoTileSet(autotileSet);
                        };
                    }

                    // When the grid selects a set itself, the library highlights the matching
                    // node.
                    m_autotiles.OnAutoTileSetSelected += (GMAutoTileSet _autotile) =>
                    {
                        if (m_autotileLibrary != null)
                        {
                            m_autotileLibrary.SelectNode(_autotile);
                        }
                    };


                    m_autotileWindow.BindModelObject(TileSetResource);

                    IDEPackage.WindowManager.AddChainLink(m_autotileButton, m_autotileWindow, null);

                    // The grid's keyboard shortcuts are removed when closing starts, before the
                    // fields are cleared.
                    m_autotileWindow.OnCloseBegin += () =>
                    {
                        m_autotiles.UnregisterKeyboardShortcuts();
                        m_autotileWindow.OnCloseBegin.RemoveThis();
                        m_autotileWindow = null;
                        m_autotiles = null;
                    };
                }
            }

            if (m_autotileWindow != null & _focus)
            {
                IDEPackage.WindowManager.SetFocus(m_autotileWindow, true, false, true);
                IDEPackage.WindowManager.PanToGadget(m_autotileWindow);
            }
        }

        //Functions and commands
        [Function("close_tileset_editor", "close_project_layout", "Close tileset editor", "function")]
        public void CloseEditor()
        {
            if (m_editorWindow != null)
            {
                m_editorWindow.Close(eWindowCloseReason.FORCE_CLOSE);
            }
        }

        [Function("set_bookmark", "", "Set a bookmark", "function")]
        public TileSetBookmark SetBookmark()
        {
            TileSetBookmark bookmark = new TileSetBookmark
            {
                _gadget = m_ide.WindowManager.ActiveGadget ?? (GUIBase)m_ide.WindowManager.ActiveWindow,
                _owner = this,
                TileSetId = TileSet,
                TileSetWindow = eTileSetEditorWindow.Main,
            };

            var activeWindow = m_ide.WindowManager.ActiveWindow;
            if (activeWindow != null)
            {
                if (m_propertiesWindow == activeWindow)
                {
                    bookmark.TileSetWindow = eTileSetEditorWindow.Properties;
                }
                else if (m_animationWindow == activeWindow)
                {
                    bookmark.TileSetWindow = eTileSetEditorWindow.Animation;
                }
                else if (m_autotileWindow == activeWindow)
                {
                    bookmark.TileSetWindow = eTileSetEditorWindow.AutoTile;
                }
                else if (m_brushBuilderWindow == activeWindow)
                {
                    bookmark.TileSetWindow = eTileSetEditorWindow.BrushBuilder;
                }
                else if (activeWindow.GetParentWindow() == m_brushBuilderWindow && m_brushBuilderWindow != null)
                {
                    bookmark._gadget = m_brushBuilderWindow;
                    bookmark.TileSetWindow = eTileSetEditorWindow.BrushBuilder;
                }
            }

            return bookmark;
        }

        /// <summary>
        /// Static and shared by all module instances: each key is the tile set id and each value is
        /// the owning module and its main window. CreateEditorWindow adds entries and
        /// TileSetWindow_Close removes them. Initialise and GetBookmark read them to avoid a second
        /// editor, and PluginInitialised walks them on preference changes.
        /// </summary>
        private static Dictionary<IdReference, KeyValuePair<TileSetEditorModule, Window>> OpenTileSets = new Dictionary<IdReference, KeyValuePair<TileSetEditorModule, Window>>();

        /// <summary>
        /// Opens (creating if needed) and focuses the requested window, then returns it. It returns
        /// null for None or when a child layout could not be created.
        /// </summary>
        public GUIBase OpenEditorWindow(eTileSetEditorWindow _window)
        {
            GUIBase window = null;
            switch (_window)
            {
                case eTileSetEditorWindow.Main:
                {
                    m_ide.WindowManager.SetFocus(m_editorWindow, true, false, true);
                    m_ide.WindowManager.PanToGadget(m_editorWindow);
                    window = m_editorWindow;
                    break;
                }

                case eTileSetEditorWindow.Properties:
                {
                    OpenPropertiesWindow(true);
                    window = m_propertiesWindow;
                    break;
                }

                case eTileSetEditorWindow.BrushBuilder:
                {
                    OpenBrushBuilderWindow(true);
                    window = m_brushBuilderWindow;
                    break;
                }

                case eTileSetEditorWindow.Animation:
                {
                    OpenAnimationWindow(true);
                    window = m_animationWindow;
                    break;
                }

                case eTileSetEditorWindow.AutoTile:
                {
                    OpenAutoTileWindow(true);
                    window = m_autotileWindow;
                    break;
                }
            }

            return window;
        }

        /// <summary>
        /// If the bookmarked tile set is already open, the existing module opens the requested
        /// window and this instance deactivates. Otherwise this instance creates the editor itself.
        /// A bookmark without a tile set just deactivates the module. In both opening cases the
        /// bookmark's owner is set to the new window's owner and the bookmark is re-sent through
        /// "update_bookmark".
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            TileSetBookmark bookmark = _bookmark as TileSetBookmark;
            if (bookmark == null)
            {
                return;
            }

            KeyValuePair<TileSetEditorModule, Window> data;
            if (bookmark.TileSetId != null && OpenTileSets.TryGetValue(bookmark.TileSetId, out data))
            {
                GUIBase window = data.Key.OpenEditorWindow(bookmark.TileSetWindow);
                PluginManager.DeactivatePlugin(GetType(), this);
                bookmark._owner = window.Owner;
                // Don't need to return, the same bookmark gets updated again, but we do need to keep the second one as it might be for a different editor
                Command.execute("update_bookmark", bookmark);
            }
            else
            {
                TabItem workspace = m_ide.WindowManager.CurrentWorkspace;

                if (null != bookmark.TileSetId)
                {
                    GUIBase window = CreateEditorWindow(bookmark.TileSetId, workspace, null, bookmark);
                    bookmark._owner = window.Owner;
                    // Don't need to return, the same bookmark gets updated again, but we do need to keep the second one as it might be for a different editor
                    Command.execute("update_bookmark", bookmark);
                }
                else
                {
                    PluginManager.DeactivatePlugin(GetType(), this);
                }
            }
        }

        //To store whatever the ide gives us before the project is opened
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            m_tileSet = null;

            if (_ide.Params != null)
            {
                XmlNode layoutNode = _ide.Params[0] as XmlNode;
                TileSetBookmark bookmark = _ide.Params[0] as TileSetBookmark;
                if (layoutNode != null)
                {
                    LoadProjectLayout(layoutNode);
                    return;
                }

                if (bookmark != null)
                {
                    GetBookmark(bookmark);
                    return;
                }

                //we've been given a list of resource references in the format
                //TileSetEditor(List<IdReference>, GUIBase, TabItem, Nullable<eTileSetEditorWindow>)
                IReadOnlyList<IdReference> tilesets = (_ide.Params[0] as IReadOnlyList<IdReference>);
                if (tilesets != null)
                {
                    // The as operator on a nullable enum yields null when Params[3] holds
                    // something else, so a missing or wrong fourth parameter means no specific
                    // window.
                    Nullable<eTileSetEditorWindow> window = _ide.Params.Length > 3 ? _ide.Params[3] as Nullable<eTileSetEditorWindow> : null;

                    List<IdReference> newTileSets = new List<IdReference>();

                    //make sure the tileset isn't already open
                    foreach (IdReference tileset in tilesets)
                    {
                        KeyValuePair<TileSetEditorModule, Window> data;
                        // An already open tile set is not reopened: its main window gets focus,
                        // or, when a window kind was given, that window is opened on the existing
                        // module.
                        if (OpenTileSets.TryGetValue(tileset, out data))
                        {
                            if (!window.HasValue)
                            {
                                m_ide.WindowManager.SetFocus(data.Value, true, false, true);
                                m_ide.WindowManager.PanToGadget(data.Value);
                            }
                            else
                            {
                                data.Key.OpenEditorWindow(window.Value);
                            }
                        }
                        else
                        {
                            newTileSets.Add(tileset);
                        }
                    }
                    if (newTileSets.Count > 0)
                    {
                        TabItem workspace = (_ide.Params.Length > 2) ? _ide.Params[2] as TabItem : null;

                        if (workspace == null)
                            workspace = _ide.WindowManager.CurrentWorkspace;

                        //just take the first one, we don't need multiple windows with multiple tilesets. Anything else ignore me
                        CreateEditorWindow(newTileSets[0], workspace, null, null, !window.HasValue);
                        if (window.HasValue)
                        {
                            OpenEditorWindow(window.Value);
                        }

                        // Each further tile set goes back through "open_tileset_editor" as a
                        // one-element list, with the same workspace and window kind.
                        for (int i = 1; i < newTileSets.Count; i++)
                        {
                            Command.execute("open_tileset_editor", new List<IdReference> { newTileSets[i] }, null, workspace, window);
                        }
                        return;
                    }
                }
            }
            // Reached when there are no params, Params[0] has an unknown type, or the list is
            // empty or names only tile sets already open. In those cases any existing editors were
            // focused above and this instance has nothing to show.
            PluginManager.DeactivatePlugin(GetType(), this);
        }

        /// <summary>
        /// Static set-up run once for the plugin. It registers and loads the settings. After any
        /// preference change whose name contains "Tile Sets Editor", it reloads them and marks
        /// every open auto-tile window for re-render, so settings changes show up immediately.
        /// </summary>
        public static void PluginInitialised()
        {
            PreferencesManager.Register(typeof(global::TileSetEditor_Settings));
            TileSetEditorSettings = PreferencesManager.Get<global::TileSetEditor_Settings>();

            PreferencesManager.OnChange += (List<string> _settings) =>
            {
                if (_settings.Any(_s => _s.Contains("Tile Sets Editor")))
                {
                    TileSetEditorSettings = PreferencesManager.Get<global::TileSetEditor_Settings>();

                    foreach (var entry in OpenTileSets)
                    {
                        if (entry.Value.Key.m_autotileWindow != null)
                        {
                            entry.Value.Key.m_autotileWindow.RequireRender = true;
                        }
                    }
                }
            };
        }

        public static void RegisterTools()
        {
            // Tool registration lives in the editing tool class; this only triggers it.
            TileSetEditor_TileEditing.ToolRegistered();

            var shortcuts = TileSetEditor_TileEditing.ToolKeyboardShortcuts;
        }

        /// <summary>
        /// Creates one Button or ToggleButton per ToolButton and registers its keyboard shortcut
        /// under its LayoutID. It groups the buttons by ToolType into nested stack panels with a
        /// separator between groups, then stores the instances on EditingTool and refreshes their
        /// state. Example: two "select" tools and one "paint" tool give two panels and one
        /// separator.
        /// </summary>
        protected void InstantiateToolButtons(StackPanel _toolpanel)
        {
            List<ToolButton> toolButtons = EditingTool.Buttons;
            List<Button> buttonInstances = new List<Button>();

            Dictionary<String, List<Button>> toolPanels = new Dictionary<string, List<Button>>();
            foreach (ToolButton button in toolButtons)
            {
                Button b = button.Toggle ? new ToggleButton() : new Button();

                b.StyleName = "room_editor_plugintool_button";
                b.StyleName = button.Style;

                if (!string.IsNullOrEmpty(button.LayoutID))
                    b.LayoutID = new LayoutID(button.LayoutID);

                if (button.Toggle)
                {
                    // Toggle buttons pass their new state to the callback; plain buttons always
                    // pass true.
                    b.OnButtonStateChange += (_state) => { button.Callback(_state); };
                }
                else
                {
                    b.OnButtonClick += () => { button.Callback(true); };
                }

                KeyboardShortcutManager.RegisterButton("Tileset Editor", button.LayoutID, b, this);

                List<Button> tools;
                if (!toolPanels.TryGetValue(button.ToolType, out tools))
                {
                    tools = new List<Button>();
                    toolPanels[button.ToolType] = tools;
                }
                tools.Add(b);

                buttonInstances.Add(b);
            }
            bool first = true;
            foreach (var kv in toolPanels)
            {
                // A separator goes before every group except the first, so separators never lead
                // or trail.
                if (!first)
                {
                    HorizontalSeparator separator = new HorizontalSeparator();
                    separator.StyleName = "tileset_tool_separator";
                    _toolpanel.AddChildGadget(separator);
                }
                first = false;

                StackPanel toolsPanel = new StackPanel();
                toolsPanel.StyleName = "tileset_tool_panel";
                _toolpanel.AddChildGadget(toolsPanel);
                foreach (var button in kv.Value)
                    toolsPanel.AddChildGadget(button);
            }
            // The tool gets the buttons in the same order as EditingTool.Buttons, ignoring the
            // grouping.
            EditingTool.ButtonInstances = buttonInstances;
            EditingTool.UpdateToolButtons();
        }

        /// <summary>
        /// Removes exactly the shortcuts InstantiateToolButtons registered, keyed by each tool's
        /// LayoutID; the brush builder's close handler calls it.
        /// </summary>
        public void UnregisterToolButtons()
        {
            foreach (ToolButton button in EditingTool.Buttons)
            {
                KeyboardShortcutManager.UnregisterButton("Tileset Editor", button.LayoutID, this);
            }
        }

        /// <summary>
        /// A null callback is ignored. Otherwise it receives the shared editing tool and whether
        /// the brush builder is active.
        /// </summary>
        public void ActivateToolKeyboardShortcut(TileSetToolKeyboardShortcutCallback _callback)
        {
            if (_callback != null)
            {
                _callback(EditingTool, BrushBuilderActive());
            }
        }

        /// <summary>
        /// When the main window has focus, it collects the pan areas from every open child window.
        /// Otherwise it collects them only from the first focused child, tested in the order shown.
        /// If nothing relevant has focus, the list is empty and the zoom commands do nothing.
        /// </summary>
        private List<GUIBase> GetPanAreas()
        {
            List<GUIBase> panAreas = new List<GUIBase>();
            if (m_editorWindow.HasFocus)
            {
                if (m_propertiesWindow != null)
                {
                    m_propertiesWindow.FindGadgets(typeof(PanArea), panAreas);
                }
                if (m_brushBuilderWindow != null)
                {
                    m_brushBuilderWindow.FindGadgets(typeof(PanArea), panAreas);
                }
                if (m_animationWindow != null)
                {
                    m_animationWindow.FindGadgets(typeof(PanArea), panAreas);
                }
                if (m_autotileWindow != null)
                {
                    m_autotileWindow.FindGadgets(typeof(PanArea), panAreas);
                }
            }
            else if (m_propertiesWindow != null && m_propertiesWindow.HasFocus)
            {
                m_propertiesWindow.FindGadgets(typeof(PanArea), panAreas);
            }
            else if (m_brushBuilderWindow != null && m_brushBuilderWindow.HasFocus)
            {
                m_brushBuilderWindow.FindGadgets(typeof(PanArea), panAreas);
            }
            else if (m_animationWindow != null && m_animationWindow.HasFocus)
            {
                m_animationWindow.FindGadgets(typeof(PanArea), panAreas);
            }
            else if (m_autotileWindow != null && m_autotileWindow.HasFocus)
            {
                m_autotileWindow.FindGadgets(typeof(PanArea), panAreas);
            }
            return panAreas;
        }

        [Function("pan_area_zoomin", "", "zoom in pan area", "command")]
        [InputDefault("CTRL+Equals", eInputLevel.LOCK_GAME, "", "Zoom In")]
        public void PanAreaZoomIn()
        {
            // Every collected pan area zooms, so with the main window focused all open child views
            // zoom together.
            foreach (PanArea panArea in GetPanAreas())
            {
                panArea.ZoomIn();
            }
        }

        [Function("pan_area_zoomout", "", "zoom in pan area", "command")]
        [InputDefault("CTRL+Minus", eInputLevel.LOCK_GAME, "", "Zoom Out")]
        public void PanAreaZoomOut()
        {
            foreach (PanArea panArea in GetPanAreas())
            {
                panArea.ZoomOut();
            }
        }

        [Function("pan_area_reset", "", "zoom reset pan area", "command")]
        [InputDefault("CTRL+Enter", eInputLevel.LOCK_GAME, "", "Zoom Reset")]
        public void PanAreaZoomReset()
        {
            foreach (PanArea panArea in GetPanAreas())
            {
                panArea.ZoomReset();
            }
        }

        [Function("clear_tile_selection", "", "clear_tile_selection", "command")]
        [InputDefault("Escape", eInputLevel.LOCK_GAME, "", "Cancel")]
        public void ClearSelected()
        {
            // Escape is also the default input of deselect_selected below.
            if (EditingTool != null)
            {
                EditingTool.ClearSelected();
            }
        }

        [Function("copy_tile_selection", "", "copy_tile_selection", "command")]
        [InputDefault("CTRL+C", eInputLevel.LOCK_GAME, "", "Copy")]
        public void CopySelected()
        {
            if (EditingTool != null)
            {
                // false copies; CutSelected passes true for a cut.
                EditingTool.CopySelection(false);
            }
        }

        [Function("cut_tile_selection", "", "cut_tile_selection", "command")]
        [InputDefault("CTRL+X", eInputLevel.LOCK_GAME, "", "Cut")]
        public void CutSelected()
        {
            if (EditingTool != null)
            {
                EditingTool.CopySelection(true);
            }
        }

        [Function("invert_tile_selection", "", "invert_tile_selection", "command")]
        [InputDefault("CTRL+I", eInputLevel.LOCK_GAME)]
        public void InvertSelected()
        {
            if (EditingTool != null)
            {
                EditingTool.InvertSelection();
            }
        }

        [Function("delete_tile_selection", "", "delete_tile_selection", "command")]
        [InputDefault("Delete", eInputLevel.LOCK_GAME)]
        public void DeleteSelected()
        {
            if (EditingTool != null)
            {
                EditingTool.DeleteSelection();
            }
        }

        [Function("deselect_selected", "", "deselect the current focused animation/auto tile set", "command")]
        [InputDefault("Escape", eInputLevel.LOCK_GAME, "", "Cancel")]
        public void DeselectCurrentAnimation()
        {
            // When both could apply, the animation window is checked before the auto-tile window.
            if (AnimationsActive())
            {
                m_animations.DeselectAnimation();
            }
            else if (AutoTilesActive())
            {
                m_autotiles.DeselectAutoTileSet();
            }
        }

        [Function("add_anim", "", "add a new animation", "command")]
        [InputDefault("Insert", eInputLevel.LOCK_GAME)]
        public void AddNewAnimation()
        {
            if (AnimationsActive())
            {
                m_animations.AddNewAnimation();
            }
        }

        [Function("delete_selected", "", "delete the current focused animation/auto tile set", "command")]
        [InputDefault("Delete", eInputLevel.LOCK_GAME, "", "Delete")]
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

        [Function("rename_selected", "", "rename the current focused animation/auto tile set", "command")]
        [InputDefault("F2", eInputLevel.LOCK_GAME, "", "Rename")]
        public void RenameSelected()
        {
            if (AnimationsActive())
            {
                m_animationLibrary.RenameSelectedNode();
            }
            else
            if (AutoTilesActive())
            {
                m_autotileLibrary.RenameSelectedNode();
            }
            else
            if (m_nameTextBox != null)
            {
                m_ide.WindowManager.SetFocus(m_nameTextBox, true, false, true);
                m_nameTextBox.SelectAll();
            }
        }

        [Function("prev_anim", "", "select the previous animation", "command")]
        [InputDefault("Up", eInputLevel.LOCK_GAME)]
        public void Animations_ChangeFocusedAnim_Prev()
        {
            if (AnimationsActive())
            {
                // The panel receives the arrow key it would get from direct input; up and down
                // move between animations, left and right between frames.
                m_animations.Animations_ChangeFocusedAnim(Key.KEY_UP);
            }
        }

        [Function("next_anim", "", "select the next animation", "command")]
        [InputDefault("Down", eInputLevel.LOCK_GAME)]
        public void Animations_ChangeFocusedAnim_Next()
        {
            if (AnimationsActive())
            {
                m_animations.Animations_ChangeFocusedAnim(Key.KEY_DOWN);
            }
        }

        [Function("prev_anim_frame", "", "select the previous frame", "command")]
        [InputDefault("Left", eInputLevel.LOCK_GAME)]
        public void Animations_ChangeFocusedFrame_Prev()
        {
            if (AnimationsActive())
            {
                m_animations.Animations_ChangeFocusedFrame(Key.Left);
            }
        }

        [Function("next_anim_frame", "", "select the next frame", "command")]
        [InputDefault("Right", eInputLevel.LOCK_GAME)]
        public void Animations_ChangeFocusedFrame_Next()
        {
            if (AnimationsActive())
            {
                m_animations.Animations_ChangeFocusedFrame(Key.Right);
            }
        }

        [Function("move_anim_up", "", "move the current animation up", "command")]
        [InputDefault("SHIFT+Up", eInputLevel.LOCK_GAME)]
        public void Animations_ShiftFocusedAnimation_Up()
        {
            if (AnimationsActive())
            {
                m_animations.Animations_ShiftFocusedAnimation(Key.KEY_UP);
            }
        }

        [Function("move_anim_down", "", "move the current animation down", "command")]
        [InputDefault("SHIFT+Down", eInputLevel.LOCK_GAME)]
        public void Animations_ShiftFocusedAnimation_Down()
        {
            if (AnimationsActive())
            {
                m_animations.Animations_ShiftFocusedAnimation(Key.KEY_DOWN);
            }
        }

        [Function("move_anim_frame_left", "", "move the current animation frame left", "command")]
        [InputDefault("SHIFT+Left", eInputLevel.LOCK_GAME)]
        public void Animations_ShiftFocusedFrame_Left()
        {
            if (AnimationsActive())
            {
                m_animations.Animations_ShiftFocusedFrame(Key.Left);
            }
        }

        [Function("move_anim_frame_right", "", "move the current animation frame right", "command")]
        [InputDefault("SHIFT+Right", eInputLevel.LOCK_GAME)]
        public void Animations_ShiftFocusedFrame_Right()
        {
            if (AnimationsActive())
            {
                m_animations.Animations_ShiftFocusedFrame(Key.Right);
            }
        }

        [Function("increase_brush_size", "", "increase the brush size", "command")]
        [InputDefault("Equals", eInputLevel.LOCK_GAME)]
        public void BrushBuilder_IncreaseBrushSize()
        {
            if (BrushBuilderActive())
            {
                // Changes by one step with no bound checked here; any limits are left to
                // EditingTool.
                EditingTool.BrushSize += 1;
            }
        }

        [Function("increase_brush_size_keypad", "", "increase the brush size", "command")]
        [InputDefault("KeypadPlus", eInputLevel.LOCK_GAME)]
        public void BrushBuilder_IncreaseBrushSize2()
        {
            if (BrushBuilderActive())
            {
                EditingTool.BrushSize += 1;
            }
        }

        [Function("decrease_brush_size", "", "increase the brush size", "command")]
        [InputDefault("Minus", eInputLevel.LOCK_GAME)]
        public void BrushBuilder_DecreaseBrushSize()
        {
            if (BrushBuilderActive())
            {
                EditingTool.BrushSize -= 1;
            }
        }

        [Function("decrease_brush_size_keypad", "", "increase the brush size", "command")]
        [InputDefault("KeypadSubtract", eInputLevel.LOCK_GAME)]
        public void BrushBuilder_DecreaseBrushSize2()
        {
            if (BrushBuilderActive())
            {
                EditingTool.BrushSize -= 1;
            }
        }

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
        /// True when the window exists and either is the active window or is the direct parent of
        /// the active window. Only one level of parent is checked, and a null window is never
        /// active.
        /// </summary>
        public bool IsActive(Window _window)
        {
            GUIBase activeWindow = IDEPackage.WindowManager.ActiveWindow;
            return _window != null && (activeWindow == _window || (activeWindow != null && activeWindow.GetParentWindow() == _window));
        }

        /// <summary>
        /// Standard dispose pattern: explicit disposal unregisters the module's shortcuts and
        /// suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag is set whether or not disposing is true, so a later call does nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    //Unset keys
                    KeyboardShortcutManager.UnregisterModuleButtons("Tileset Editor", this);
                }

                disposed = true;
            }
        }

        ~TileSetEditorModule()
        {
            // From the finalizer only the flag is set; shortcut unregistration runs only on
            // explicit disposal.
            Dispose(false);
        }

        static int ms_CurrentShortCutIndex = 0;

        /// <summary>
        /// Names the editor's windows for bookmarks and for Params[3]. None maps to no window, so
        /// OpenEditorWindow returns null for it.
        /// </summary>
        public enum eTileSetEditorWindow
        {
            None,

            Main,
            Properties,
            BrushBuilder,
            Animation,
            AutoTile,
        }

        /// <summary>
        /// A bookmark for one tile set and one editor window. Two bookmarks are equal when both the
        /// tile set reference and the window kind match.
        /// </summary>
        public class TileSetBookmark : Bookmark, IEquatable<TileSetBookmark>
        {
            public IdReference TileSetId;
            public eTileSetEditorWindow TileSetWindow;

            public override bool Equals(object obj)
            {
                TileSetBookmark bookmark = obj as TileSetBookmark;

                if (bookmark == null)
                {
                    return false;
                }
                
                return Equals(bookmark);
            }

            public override int GetHashCode()
            {
                // XOR of the two hash codes; the outer GetHashCode on an int returns the same
                // value.
                return (TileSetId.GetHashCode() ^ TileSetWindow.GetHashCode()).GetHashCode();
            }

            public bool Equals(TileSetBookmark _rhs)
            {
                if (_rhs == null)
                {
                    return false;
                }

                // Identity short-circuits before the field comparison.
                if (this == _rhs)
                {
                    return true;
                }

                if (TileSetId == _rhs.TileSetId && TileSetWindow == _rhs.TileSetWindow)
                {
                    return true;
                }

                return false;
            }
        }
    }
}
