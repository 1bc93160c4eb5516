using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using Utils = SolbeTec.Core.Utils;
using SolbeTec.Utils;
using SolbeTec.Plugins.CorePlugins.RoomWindows;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTools
{
	public class RoomEditor_Tools
	{
		static int ms_CurrentShortCutIndex = 0;
		private static List<Type> ToolTypes = new List<Type>();
		private static Dictionary<Type, List<ToolKeyboardShortcut>> GlobalToolTypes = new Dictionary<Type, List<ToolKeyboardShortcut>>();
		private static Type RoomEditorType = typeof(RoomEditorModule);
		internal const string ToolKeyboardShortcut = "room_editor_tools_keyboard_shortcut";

		GUIBase m_toolBar;
		ContextMenu m_menu;
		RoomEditorModule m_ownerModule;

		GMRLayer m_mainLayer;
		ResourceList<GMRLayer> m_selectedLayers;

		Dictionary<Type, IRoomEditorTool> Tools = new Dictionary<Type, IRoomEditorTool>();
		Dictionary<Type, IGlobalRoomEditorTool> GlobalTools = new Dictionary<Type, IGlobalRoomEditorTool>();

		class ToolInfo
		{
			public IRoomEditorTool Tool;
			public Dictionary<string, List<Button>> ToolButtons;
			public MenuEntry ToolMenuEntry;
		}
		List<ToolInfo> m_tools = new List<ToolInfo>();

		Dictionary<GUIBase, GMRLayer> m_layerMouseGadgets;

		IRoomEditorTool m_activeTool = null;
		public IRoomEditorTool ActiveTool
		{
			get { return m_activeTool; }
			protected set
			{
				// Assigning the same tool again does nothing, so its ActivateTool is not called a
				// second time through this setter.
				if (value != m_activeTool)
				{
					//Deactivate the current tool (if its there)
					if (m_activeTool != null)
					{
						// The outgoing tool's info panel comes off the toolbar before
						// DeactivateTool runs. The incoming tool's panel goes in at index 0, ahead
						// of the tool buttons.
						GUIBase toolInfoPanel = m_activeTool.ToolInfoPanel;
						if (toolInfoPanel != null && toolInfoPanel.parent != null)
							toolInfoPanel.parent.RemoveGadget(toolInfoPanel);

						m_activeTool.DeactivateTool();
					}

					//Set the reference
					m_activeTool = value;

					//Activate the new tool
					if (m_activeTool != null)
					{
						m_activeTool.ActivateTool(m_mainLayer, m_selectedLayers);

						if (m_activeTool.ToolInfoPanel != null)
							m_toolBar.AddChildGadget(m_activeTool.ToolInfoPanel, 0);
					}
				}
			}
		}

		public RoomEditor_Tools(GUIBase _toolbar, ContextMenu _menu, RoomEditorModule _ownerModule)
		{
			m_toolBar = _toolbar;
			m_menu = _menu;
			m_ownerModule = _ownerModule;

			m_layerMouseGadgets = new Dictionary<GUIBase, GMRLayer>();

			InstantiateTools();
		}

		/// <summary>
		/// Will find any classes that implement IRoomEditorTool or IGlobalRoomEditorTool and register them.
		/// The registered types are instantiated when the room editor module starts.
		/// </summary>
		//Called as part of core plugins initialise. RoomEditor_Tools will gather all tool types and
		//then instantiate them when the module starts
		public static void RegisterTools(Assembly _assembly)
		{
			foreach (Type t in _assembly.DefinedTypes)
			{
				//***** Standard RE tools
				if (t.GetInterface("IRoomEditorTool") != null)
				{
					ToolTypes.Add(t);
					RegisterTool(t);
				}

				//***** Global RE tools
				if (t.GetInterface("IGlobalRoomEditorTool") != null)
				{
					// The value stays null until the tool reports at least one shortcut with a
					// menu caption. InstantiateTools treats a null value as "no menu entries".
					// Dictionary.Add throws if the same type is registered twice.
					GlobalToolTypes.Add(t, null);

					var menuEntries = RegisterTool(t);
					if (menuEntries != null && menuEntries.Count > 0)
					{
						GlobalToolTypes[t] = menuEntries;
					}
				}
			}
		}

		//Performs initial registration for a RE tool. Ie, adding the key bindings
		protected static List<ToolKeyboardShortcut> RegisterTool(Type _t)
		{
			List<ToolKeyboardShortcut> menuEntries = null;

			//First, notify the tool that it has been registered
			var methodInfo = _t.GetMethod("ToolRegistered");
			if (methodInfo != null)
				methodInfo.Invoke(null, null);

			//Fetch the keyboard shortcuts that this tool has registered for (it could be none)
			var propInfo = _t.GetProperty("ToolKeyboardShortcuts", typeof(List<ToolKeyboardShortcut>));
			if (propInfo != null)
			{
				object shortcuts = propInfo.GetMethod.Invoke(null, null);

				// The property's type must be exactly List<ToolKeyboardShortcut> to be found. A
				// getter that returns null makes this loop throw.
				foreach (ToolKeyboardShortcut kbs in shortcuts as List<ToolKeyboardShortcut>)
				{
					// The running static index gives every shortcut, across all tool types, its
					// own command name, e.g. the third shortcut registered overall becomes
					// "room_editor_tools_keyboard_shortcut2". Each call registers new functions
					// and commands, so registering the same assembly twice adds a second set of
					// bindings.
					string functionName = ToolKeyboardShortcut + ms_CurrentShortCutIndex;

					//Create the function
					var method = RoomEditorType.GetMethod("ActivateToolKeyboardShortcut");
					PluginManager.AddFunction(RoomEditorType, functionName, method, "Room editor plugin binding");

					//Create the command
					PluginManager.AddCommand(RoomEditorType,
						functionName,
						new InputDefault(kbs.KeyboardShortcut),
						new object[] { _t, kbs.AutoActivateTool, kbs.Callback });

					//Register the keybinding
					string paletteGroup = string.IsNullOrEmpty(kbs.ShortcutGroup) ? kbs.ShortcutName : kbs.ShortcutGroup;
					KeyboardShortcutManager.AddCommand(
						functionName, kbs.KeyboardShortcut, RoomEditorType.Name, paletteGroup,
						new object[] { _t, kbs.AutoActivateTool, kbs.Callback });

					ms_CurrentShortCutIndex++;

					//Keep a note of menu entries for this tool
					if (!string.IsNullOrEmpty(kbs.MenuEntryLocalisationCaption))
					{
						if (menuEntries == null)
							menuEntries = new List<ToolKeyboardShortcut>();

						menuEntries.Add(kbs);
					}
				}
			}

			return menuEntries;
		}

		//Instantiates all the registered tool classes, initialises them and creates their buttons and menu entries
		protected void InstantiateTools()
		{
			//Instantiate RE tools
			foreach (Type t in ToolTypes)
			{
				IRoomEditorTool tool = (IRoomEditorTool)Activator.CreateInstance(t);
				tool.Initialise(m_ownerModule);

				//Create the tools buttons
				List<ToolButton> buttons = tool.Buttons;
				List<Button> buttonInstances = new List<Button>();
				Dictionary<string, List<Button>> toolButtons = new Dictionary<string, List<Button>>();

				if (buttons != null)
				{
					foreach (ToolButton button in buttons)
					{
						//Create the actual button
						Button _b = button.Toggle ? (Button)new ToggleButton() : new Button();
						_b.StyleName = "toolbar_button";
						// Only this assignment takes effect. The "toolbar_button" value set on the
						// line above is always replaced by the button's own Style.
						_b.StyleName = button.Style;

						if (!string.IsNullOrEmpty(button.LayoutID))
							_b.LayoutID = new LayoutID(button.LayoutID);

						//Where applicable hook up the tool and button info to the callback function
						// -toggle button callback
						if (button.Toggle)
						{
							((ToggleButton)_b).OnButtonStateChange += new Gadgets.ButtonStateChange((_state) =>
							{
								this.ActiveTool = tool;
								button.Callback(_state);
							});
						}
						//  -normal button callback
						else
						{
							_b.OnButtonClick += new Gadgets.ButtonClick(() =>
							{
								this.ActiveTool = tool;
								button.Callback(true);
							});
						}

						//Assign the button it's ToolType info
						List<Button> typeList;
						// Buttons with no ToolType are grouped under the empty-string key.
						if (!toolButtons.TryGetValue(button.ToolType ?? "", out typeList))
						{
							typeList = new List<Button>();
							toolButtons[button.ToolType ?? ""] = typeList;
						}
						typeList.Add(_b);
						buttonInstances.Add(_b);
					}
				}

				//Create the menu entry if one is specified
				SubMenuEntry menuEntry = null;
				if (tool.ToolMenu != null && m_menu != null)
					menuEntry = m_menu.AddLocalisedSubMenuEntry(tool.ToolMenuLocalisationCaption, tool.ToolMenu);

				//Make sure the tool can cleanup its own instances
				tool.ButtonInstances = buttonInstances;

				//Store the tool instance
				m_tools.Add(new ToolInfo() { Tool = tool, ToolButtons = toolButtons, ToolMenuEntry = menuEntry });
				Tools.Add(t, tool);
			}

			foreach (var toolType in GlobalToolTypes)
			{
				IGlobalRoomEditorTool tool = (IGlobalRoomEditorTool)Activator.CreateInstance(toolType.Key);
				tool.Initialise(m_ownerModule);

				//Add any menu entries
				if (toolType.Value != null && m_menu != null)
				{
					foreach (var entry in toolType.Value)
					{
						m_menu.AddLocalisedEntry(entry.MenuEntryLocalisationCaption, null, entry.KeyboardShortcut,
							new ButtonClick(() => { entry.Callback(tool); }));
					}
				}

				GlobalTools.Add(toolType.Key, tool);
			}
		}

		public void OnLayersSelected(GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers)
		{
			//Store layer refs
			m_mainLayer = _mainLayer;
			m_selectedLayers = _allLayers;

			//Some convenience refs
			bool validSelection = _mainLayer != null;
			string mainLayerType = validSelection ? _mainLayer.GetType().Name : null;
			IRoomEditorTool mainLayerTool = null;

			//Loop through each tool. Determine if its valid for this selection and setup
			//the tool window accordingly
			foreach (ToolInfo ti in m_tools)
			{
				// A tool qualifies when its LayerType contains the class name of the main layer's
				// runtime type. With no main layer, every tool takes this else branch, so all
				// buttons are removed and the active tool is cleared.
				if (validSelection && ti.Tool.LayerType.Contains(mainLayerType))
				{
					//If this tool is valid for the current selection, check 
					//if the tool wishes to automatically activate
					if (ti.Tool.AutoActivate)
						mainLayerTool = ti.Tool;

					//Add tool buttons
					if (m_toolBar != null)
					{
						foreach (var kvp in ti.ToolButtons)
						{
							foreach (Button toolButton in kvp.Value)
							{
								// Buttons are added again on every selection that matches.
								m_toolBar.AddChildGadget(toolButton);
							}
						}
					}

					//Update the menu entry
					if (ti.ToolMenuEntry != null)
						ti.ToolMenuEntry.Active = true;
				}
				else
				{
					//Remove tool buttons
					foreach (var kvp in ti.ToolButtons)
					{
						foreach (Button toolButton in kvp.Value)
						{
							if (toolButton.parent != null)
								toolButton.parent.RemoveGadget(toolButton);
						}
					}

					//Update the menu entry
					if (ti.ToolMenuEntry != null)
						ti.ToolMenuEntry.Active = false;

					//Required when we have a None selection. We need to deactivate
					//the currently active tool, which wont be triggered otherwise.
					if (ActiveTool == ti.Tool)
					{
						ActiveTool = null;
					}
				}
			}

			//Activate the relevant tool
			if (ActiveTool != null)
			{
				ActiveTool.ActivateTool(_mainLayer, _allLayers);
			}
			else if (mainLayerTool != null)
			{
				ActiveTool = mainLayerTool;
			}

			//Only the gadgets of the main layer handle mouse events
			foreach (var kvp in m_layerMouseGadgets)
			{
				// Only gadgets that belong to the main layer receive mouse events. With a null
				// main layer, none of them do.
				kvp.Key.HandleMouseEvents = kvp.Value == _mainLayer;
			}
		}

		public GUIBase GetLayerPropertiesPanel(string _layerType)
		{
			foreach (ToolInfo ti in m_tools)
			{
				// Returns the panel from the first registered tool for this layer type that
				// provides one.
				if (ti.Tool.LayerType.Contains(_layerType))
				{
					GUIBase panel = ti.Tool.LayerPropertiesPanel;
					if (panel != null)
						return panel;
				}
			}

			return null;
		}

		public Dictionary<GUIBase, bool> GetLayerGadgets(GMRLayer _layer)
		{
			Dictionary<GUIBase, bool> gadgets = new Dictionary<GUIBase, bool>();

			//Create the layer specific GUIBase elements
			foreach (ToolInfo ti in m_tools)
			{
				// _layer must not be null.
				if (ti.Tool.LayerType.Contains(_layer.GetType().Name))
				{
					bool handleMouse, bAutoActivate;
					GUIBase layerGadget = ti.Tool.CreateLayerGadget(m_ownerModule.RoomEditArea, _layer,
						out handleMouse, out bAutoActivate);

					if (layerGadget != null)
					{
						gadgets.Add(layerGadget, bAutoActivate);

						if (handleMouse)
						{
							//Cache this mouse gadget
							m_layerMouseGadgets.Add(layerGadget, _layer);
							layerGadget.OnDestroyed += (_sender) => { m_layerMouseGadgets.Remove(_sender); };

							//Hook up mouse down
							layerGadget.OnMouseDown += (_mx, _my, _buttons) => { m_ownerModule.RoomEditArea.RoomLayer_MouseDown(_mx, _my, _buttons); };
						}
					}
				}
			}

			return gadgets;
		}

		public void Tools_ActivateKeyCombo(Type _tooltype, bool _autoactivate, ToolKeyboardShortcutCallback _callback)
		{
			IRoomEditorTool roomTool;
			if (Tools.TryGetValue(_tooltype, out roomTool))
			{
				//If this is the active tool or the tool can be activated by key combo then continue
				if (ActiveTool == roomTool || (_autoactivate && m_mainLayer != null && roomTool.LayerType.Contains(m_mainLayer.GetType().Name)))
				{
					this.ActiveTool = roomTool;
					_callback(roomTool);
				}
			}
			else
			{
				IGlobalRoomEditorTool globalTool;
				if (GlobalTools.TryGetValue(_tooltype, out globalTool))
				{
					_callback(globalTool);
				}
			}			
		}

		public void ResetWindows()
		{
			foreach (ToolInfo ti in m_tools)
			{
				// Each tool is told whether it is the active one.
				ti.Tool.ResetWindows(ti.Tool == ActiveTool);
			}
		}

		public void GetWindows(List<SolbeTec.GUI.Gadgets.Window> _windows)
		{
			foreach (ToolInfo ti in m_tools)
			{
				ti.Tool.GetWindows(_windows);
			}
		}

		public void RoomFocused()
		{
			foreach (ToolInfo ti in m_tools)
			{
				ti.Tool.RoomFocused(ti.Tool == ActiveTool);
			}
		}

		public void UpdateRoomName(string _name)
		{
			foreach (ToolInfo ti in m_tools)
			{
				ti.Tool.UpdateRoomName(_name);
			}
		}

		public void SaveRoomWindowLayout(int _moduleDesktop = -1)
		{
			foreach (ToolInfo ti in m_tools)
			{
				ti.Tool.SaveRoomWindowLayout(_moduleDesktop);
			}
		}

		public void OnRoomEditorDisposed()
		{
			foreach (var kvp in Tools)
			{
				kvp.Value.OnRoomEditorDisposed();
			}

			foreach (var kvp in GlobalTools)
			{
				kvp.Value.OnRoomEditorDisposed();
			}
		}
	}
}
