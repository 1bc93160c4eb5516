/*
 * Builds and manages the room editor's tools, which are discovered by reflection and kept in
 * static type lists. Each editor instance turns those lists into tool objects, toolbar buttons and
 * context-menu entries. OnLayersSelected then shows the buttons and menus of the tools that match
 * the selected layer's class name, and picks or refreshes the active tool. The ActiveTool setter
 * is the single place where tools are deactivated and activated and their info panels are moved in
 * and out of the toolbar. The remaining methods pass editor events on to the tool objects.
 */
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace SolbeTec.Plugins.RoomEditor.Tools
{
    public class RoomEditor_Tools
    {
        static int ms_CurrentShortCutIndex = 0;
        internal const string ToolKeyboardShortcut = "room_editor_tools_keyboard_shortcut";
        private static List<Type> ToolTypes = new List<Type>();
        private static List<Type> GlobalToolTypes = new List<Type>();
        private static Type RoomEditorType = typeof(RoomEditorModule);
        private Dictionary<Type, IRoomEditor_Tool> Tools = new Dictionary<Type, IRoomEditor_Tool>();
        private Dictionary<Type, IGlobalRoomEditorTool> GlobalTools = new Dictionary<Type, IGlobalRoomEditorTool>();
        private List<ToolInfo> m_tools = new List<ToolInfo>();
        private IRoomEditor_Tool m_activeTool;
        private class ToolInfo
        {
            public IRoomEditor_Tool Tool;
            public Dictionary<string, List<Button>> ToolButtons;
            public MenuEntry ToolMenuEntry;
        }

        /// <summary>
        /// Scans every type defined in the assembly and records it by interface name. A type that
        /// implements both interfaces goes into both lists and has its hook run twice. These lists
        /// are static and only read when an instance is constructed, so registration has to happen
        /// before any editor is created. Registering the same assembly twice makes InstantiateTools
        /// add a type key twice, and the Dictionary then throws.
        /// </summary>
        public static void RegisterTools(System.Reflection.Assembly _assembly)
        {
            foreach (var type in _assembly.DefinedTypes)
            {
                if (type.GetInterface("IRoomEditor_Tool") != null)
                {
                    ToolTypes.Add(type);
                    RegisterTool(type);
                }
                if (type.GetInterface("IGlobalRoomEditorTool") != null)
                {
                    GlobalToolTypes.Add(type);
                    RegisterTool(type);
                }
            }
        }

        /// <summary>
        /// Looks up a public method named ToolRegistered on the type and invokes it with a null
        /// target and no arguments, so it must be static and take no parameters. Types without such
        /// a method are skipped.
        /// </summary>
        protected static void RegisterTool(Type _t)
        {
            var _methodtest = _t.GetMethod("ToolRegistered");
            if (_methodtest != null)
            {
                _methodtest.Invoke(null, null);
            }
        }

        private SolbeTec.GUI.GUIBase m_toolBar;
        private SolbeTec.GUI.Gadgets.ContextMenu m_menu;
        private RoomEditorModule m_ownerModule;
        private GMRLayer m_mainLayer;
        private ResourceList<GMRLayer> m_selectedLayers;
        private Dictionary<SolbeTec.GUI.GUIBase, GMRLayer> m_layerMouseGadgets;

        /// <summary>
        /// Constructor
        /// </summary>
        public RoomEditor_Tools(SolbeTec.GUI.GUIBase _toolbar, SolbeTec.GUI.Gadgets.ContextMenu _menu, RoomEditorModule _ownerModule)
        {
            m_toolBar = _toolbar;
            m_menu = _menu;
            m_ownerModule = _ownerModule;
            m_layerMouseGadgets = new Dictionary<GUIBase, GMRLayer>();

            this.InstantiateTools();
        }

        /// <summary>
        /// Gets or sets the active tool.
        /// </summary>
        public IRoomEditor_Tool ActiveTool
        {
            get { return m_activeTool; }
            // Assigning the current tool again does nothing. Otherwise the old tool's info panel
            // is taken out of its parent before DeactivateTool runs. The new tool is then
            // activated with the layers stored by the last OnLayersSelected call, which may still
            // be null if no layers have been selected. Assigning null only deactivates.
            internal set
            {
                if (value != m_activeTool)
                {
                    // deactivate the current tool
                    if (m_activeTool != null)
                    {
                        GUIBase toolInfoPanel = m_activeTool.ToolInfoPanel;
                        if (toolInfoPanel != null && toolInfoPanel.parent != null)
                        {
                            toolInfoPanel.parent.RemoveGadget(toolInfoPanel);
                        }

                        m_activeTool.DeactivateTool();
                    }
                    
                    // set the new tool
                    m_activeTool = value;

                    // activate the new tool
                    if (m_activeTool != null)
                    {
                        m_activeTool.ActivateTool(m_mainLayer, m_selectedLayers, m_ownerModule.RoomEditArea);

                        if (m_activeTool.ToolInfoPanel != null)
                        {
                            // Index 0 places the info panel ahead of any tool buttons already in
                            // the toolbar.
                            m_toolBar.AddChildGadget(m_activeTool.ToolInfoPanel, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the text tool.
        /// </summary>
        internal global::RoomEditor.Tools.RoomEditor_TextTool TextTool
        {
            get
            {
                // Matches the exact runtime type, so a subclass would not be found. Returns null
                // when no text tool was instantiated.
                return m_tools.FirstOrDefault(_t => _t.Tool.GetType() == typeof(global::RoomEditor.Tools.RoomEditor_TextTool))?.Tool as global::RoomEditor.Tools.RoomEditor_TextTool;
            }
        }

        /// <summary>
        /// Instantiate a set of tools.
        /// </summary>
        protected void InstantiateTools()
        {
            foreach (Type t in ToolTypes)
            {
                // Activator.CreateInstance needs a public parameterless constructor and throws if
                // there is none.
                var tool = (IRoomEditor_Tool)System.Activator.CreateInstance(t);
                // Initialise runs before Buttons is read, so a tool can build its button
                // descriptions from the owner module.
                tool.Initialise(m_ownerModule);
                
                var buttons = tool.Buttons;
                var buttonInst = new List<Button>();
                var buttonDict = new Dictionary<string, List<Button>>();
                if (buttons != null)
                {
                    foreach (ToolButton button in buttons)
                    {
                        // A toggle description produces a ToggleButton, and any other description
                        // produces a plain Button. Both kinds are stored as Button.
                        Button guiButton;
                        if (button.Toggle)
                        {
                            guiButton = new ToggleButton();
                        }
                        else
                        {
                            guiButton = new Button();
                        }
                        guiButton.StyleName = "toolbar_button";
                        guiButton.StyleName = button.Style;
                        if (!string.IsNullOrEmpty(button.LayoutID))
                        {
                            guiButton.LayoutID = new LayoutID(button.LayoutID);
                        }
                        if (button.Toggle)
                        {
                            // Switching the toggle either on or off makes this tool active, then
                            // passes the new state to the tool's callback.
                            guiButton.OnButtonStateChange.DoEveryTime(delegate (bool _state)
                            {
                                this.ActiveTool = tool;
                                button.Callback(_state);
                            }
                            );
                        }
                        else
                        {
                            guiButton.OnButtonClick.DoEveryTime(delegate ()
                            {
                                this.ActiveTool = tool;
                                // A plain click always reports true to the callback.
                                button.Callback(true);
                            });
                        }
                        guiButton.HotkeyName = button.Hotkey;
                        List<Button> blist;
                        // Buttons are grouped by their ToolType, and a null ToolType is filed
                        // under the empty string. For example, two buttons with ToolType null and
                        // one with "brush" give the groups "" (two buttons) and "brush" (one
                        // button).
                        if (!buttonDict.TryGetValue(button.ToolType ?? "", out blist))
                        {
                            blist = new List<Button>();
                            buttonDict[button.ToolType ?? ""] = blist;
                        }
                        blist.Add(guiButton);
                        buttonInst.Add(guiButton);
                    }
                }

                SubMenuEntry menuEntry = null;
                // A submenu is only made when the tool supplies a menu and this editor has a
                // context menu. Otherwise menuEntry stays null, and later code checks for that
                // before toggling it.
                if (tool.ToolMenu != null && m_menu != null)
                {
                    menuEntry = m_menu.AddLocalisedSubMenuEntry(tool.ToolMenuLocalisationCaption, tool.ToolMenu);
                }

                // The tool receives the flat list of all its buttons, while ToolInfo keeps the
                // grouped form used to show and hide them.
                tool.ButtonInstances = buttonInst;

                var toolinfo = new ToolInfo() {Tool = tool, ToolButtons = buttonDict, ToolMenuEntry = menuEntry};
                m_tools.Add(toolinfo);
                // Keyed by the registered type, which is the lookup that Tools_ActivateKeyCombo
                // uses.
                Tools.Add(t, tool);
            }
            
            foreach (var type in GlobalToolTypes)
            {
                var tool = (IGlobalRoomEditorTool) Activator.CreateInstance(type);
                tool.Initialise(m_ownerModule);

                // Global tools only get menu entries and no toolbar buttons. m_menu is used here
                // only when it is present, as with the per-layer tool menus.
                if (m_menu != null)
                foreach (var menuEntry in tool.MenuEntries)
                {
                    m_menu.AddLocalisedEntry(menuEntry.LocalisationCaption, null, menuEntry.Hotkey?.Name, menuEntry.OnButtonCLick);   
                }

                // Global tools live only in this dictionary, not in m_tools. So the layer-driven
                // methods below ignore them, and only the shortcut and dispose paths reach them.
                GlobalTools.Add(type, tool);
            }
        }

        /// <summary>
        /// Call this when the active layer has changed.
        /// </summary>
        public void OnLayersSelected(GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers)
        {
            // The layers are stored first so that the ActiveTool setter, called later in this
            // method, activates tools against the new selection.
            m_mainLayer = _mainLayer;
            m_selectedLayers = _allLayers;
            var activeLayerType = _mainLayer?.GetType().Name;

            IRoomEditor_Tool unselect = null;

            foreach (var toolInfo in m_tools)
            {
                // A tool matches when its LayerType contains the main layer's class name. With no
                // main layer nothing matches, except the text tool when the UI folder is selected.
                bool match = activeLayerType != null && toolInfo.Tool.LayerType.Contains(activeLayerType);
                if (_mainLayer == null && RoomEditorModule.IsUIFolderSelected && toolInfo.Tool.GetType() == typeof(global::RoomEditor.Tools.RoomEditor_TextTool))
                {
                    match = true;
                }
                
                if (match)
                {
                    if (toolInfo.Tool.AutoActivate)
                    {
                        // When several matching tools are AutoActivate, the last one in m_tools
                        // wins, because each match overwrites this variable.
                        unselect = toolInfo.Tool;
                    }

                    if (m_toolBar != null)
                    {
                        foreach (var buttonList in toolInfo.ToolButtons)
                        {
                            foreach (var button in buttonList.Value)
                            {
                                m_toolBar.AddChildGadget(button);
                            }
                        }
                    }

                    if (toolInfo.ToolMenuEntry != null)
                    {
                        toolInfo.ToolMenuEntry.Active = true;
                    }
                }
                else
                {
                    foreach (var buttonList in toolInfo.ToolButtons)
                    {
                        foreach (var button in buttonList.Value)
                        {
                            if (button.parent != null)
                            {
                                button.parent.RemoveGadget(button);
                            }
                        }
                    }

                    if (toolInfo.ToolMenuEntry != null)
                    {
                        toolInfo.ToolMenuEntry.Active = false;
                    }

                    // A tool that no longer fits the selection is dropped through the setter,
                    // which removes its info panel and deactivates it.
                    if (ActiveTool == toolInfo.Tool)
                    {
                        ActiveTool = null;
                    }
                }
            }

            // A tool that still fits keeps running and gets ActivateTool again with the new
            // layers, without being deactivated first. Only when no tool remains active is the
            // auto-activate candidate chosen.
            if (ActiveTool != null)
            {
                ActiveTool.ActivateTool(_mainLayer, _allLayers, m_ownerModule.RoomEditArea);
            }
            else if (unselect != null)
            {
                ActiveTool = unselect;
            }


            var activeGadget = m_ownerModule.IDEPackage.WindowManager.ActiveGadget;

            // Of the gadgets recorded by GetLayerGadgets, only those belonging to the new main
            // layer receive mouse events. For example, selecting layer A turns off mouse handling
            // on layer B's gadgets.
            foreach (var layerGadget in m_layerMouseGadgets)
            {
                var gadget = layerGadget.Key;
                var layer = layerGadget.Value;
                gadget.HandleMouseEvents = layer == _mainLayer;
            }
        }

        /// <summary>
        /// Gets the properties panel for a specific layer type.
        /// </summary>
        public SolbeTec.GUI.GUIBase GetLayerPropertiesPanel(string _layerType)
        {
            // Searches tools in instantiation order and returns the first non-null panel from a
            // tool whose LayerType contains the given name. Returns null when there is none.
            foreach (var toolInfo in m_tools)
            {
                if (toolInfo.Tool.LayerType.Contains(_layerType))
                {
                    GUIBase panel = toolInfo.Tool.LayerPropertiesPanel;
                    if (panel != null)
                    {
                        return panel;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Asks each matching tool to build a gadget for the layer and maps every gadget to its
        /// obscuredBelow flag. _layer must not be null, because its class name is read.
        /// </summary>
        public Dictionary<SolbeTec.GUI.GUIBase, bool> GetLayerGadgets(GMRLayer _layer)
        {
            var result = new Dictionary<SolbeTec.GUI.GUIBase, bool>();

            foreach (var toolInfo in m_tools)
            {
                if (toolInfo.Tool.LayerType.Contains(_layer.GetType().Name))
                {
                    bool handleMouse;
                    bool obscuredBelow;
                    var gadget = toolInfo.Tool.CreateLayerGadget(m_ownerModule.RoomEditArea, _layer, out handleMouse, out obscuredBelow);
                    if (gadget != null)
                    {
                        result.Add(gadget, obscuredBelow);

                        if (handleMouse)
                        {
                            // Gadgets that want the mouse are tracked so that OnLayersSelected can
                            // switch them on and off. They leave the map when destroyed, and their
                            // mouse-down and mouse-over events are forwarded to the room edit
                            // area. Add throws if the same gadget is returned twice.
                            m_layerMouseGadgets.Add(gadget, _layer);
                            gadget.OnDestroyed.DoEveryTime((_sender) =>
                            {
                                m_layerMouseGadgets.Remove(_sender);
                            });
                            gadget.OnMouseDown.DoEveryTime(delegate (float _mx, float _my, Core.Utils.eMouseButtons _buttons)
                            {
                                m_ownerModule.RoomEditArea.RoomLayer_MouseDown(_mx, _my, _buttons);
                            });

                            gadget.OnMouseOver.DoEveryTime(delegate (float _mx, float _my, Core.Utils.eMouseButtons _buttons)
                            {
                                m_ownerModule.RoomEditArea.RoomLayer_MouseOver(_mx, _my, _buttons);
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Activates the given tool.
        /// </summary>
        public void Tools_ActivateKeyCombo(Type _tooltype, bool _autoactivate, ToolKeyboardShortcutCallback _callback)
        {
            IRoomEditor_Tool tool;
            // For a per-layer tool, the callback runs only if that tool is already active, or if
            // auto-activation is requested and the main layer's class name is in its LayerType.
            // For example, with autoactivate false and another tool active, nothing happens.
            if (Tools.TryGetValue(_tooltype, out tool))
            {
                if (ActiveTool == tool || (_autoactivate && m_mainLayer != null && tool.LayerType.Contains(m_mainLayer.GetType().Name)))
                {
                    ActiveTool = tool;
                    _callback(tool);
                }
            }
            else
            {
                IGlobalRoomEditorTool globalTool;
                if (GlobalTools.TryGetValue(_tooltype, out globalTool))
                {
                    // Global tools are never made active. Their callback runs unconditionally.
                    _callback(globalTool);
                }
            }
        }

        public void ResetWindows()
        {
            foreach (var toolInfo in m_tools)
            {
                // Each tool is told whether it is the active one, so it can treat its windows
                // differently.
                toolInfo.Tool.ResetWindows(toolInfo.Tool == ActiveTool);
            }
        }

        public void GetWindows(List<SolbeTec.GUI.Gadgets.Window> _windows)
        {
            foreach (var toolInfo in m_tools)
            {
                // Tools append their windows to the caller's list, which is not cleared here.
                toolInfo.Tool.GetWindows(_windows);
            }
        }

        /// <summary>
        /// Call this when a window containing the room editor has become focused.
        /// </summary>
        public void RoomFocused()
        {
            foreach (var toolInfo in m_tools)
            {
                toolInfo.Tool.RoomFocused(toolInfo.Tool == ActiveTool);
            }
        }

        /// <summary>
        /// Call this when the room name is updated.
        /// </summary>
        public void UpdateRoomName(string _name)
        {
            foreach (var toolInfo in m_tools)
            {
                toolInfo.Tool.UpdateRoomName(_name);
            }
        }

        /// <summary>
        /// Call this before room editor is about to close.
        /// </summary>
        public void SaveRoomWindowLayout(int _moduleDesktop = -1)
        {
            foreach (var toolInfo in m_tools)
            {
                // The default of -1 is passed to every tool unchanged.
                toolInfo.Tool.SaveRoomWindowLayout(_moduleDesktop);
            }
        }
        
        /// <summary>
        /// Call this when the room editor gadget is destroyed.
        /// </summary>
        public void OnRoomEditorDisposed()
        {
            // Unlike the other broadcast methods, this one also reaches the global tools.
            foreach (var tool in Tools)
            {
                tool.Value.OnRoomEditorDisposed();
            }
            foreach (var tool in GlobalTools)
            {
                tool.Value.OnRoomEditorDisposed();
            }
        }
    }
}
