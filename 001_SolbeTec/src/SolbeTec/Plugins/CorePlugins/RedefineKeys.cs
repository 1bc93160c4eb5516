/*
 * Shows a window listing keyboard bindings in a four-column grid of plugin, key combo, command and
 * description, with global mappings first and then the default combos of available commands.
 * Double-clicking a key cell stores that row's KeyMapLookup in Current. BuildKeyCombo, run under
 * the ide_tick registration, then collects the keys pressed on the current desktop and, once all
 * are released, saves the combination as a remap for that row. GetPluginType resolves each row's
 * owning plugin and description. A static flag allows one window at a time, and remaps are written
 * to disk on close if any were made.
 */
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;

using System;
using System.Collections.Generic;


namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName("Redefine Keys", "Allows you to change all input settings (view only for now)")]
    class RedefineKeys : IModule
	{
		/// <summary>
		/// Static, so every instance shares it: it is true from the end of a full Initialise until
		/// the window closes, and any Initialise in that time deactivates its own instance.
		/// </summary>
		public static bool ms_AlreadyOpen = false;

        /// <summary>
        /// Looks up _cmd in three places and fills the plugin name, description and owning Plugin,
        /// which all start empty or null so callers detect a miss by testing for an empty string.
        /// For each plugin it checks the per-type function lists first, then config commands with
        /// the create operation, and a match of either kind returns at once. Only after all plugins
        /// does it scan the keyboard type maps; a match there does not return, so the last matching
        /// mapping sets the name.
        /// </summary>
        public void GetPluginType( String _cmd, out String _plugin, out String _description, out Plugin _actualplugin )
        {
            _plugin = "";
            _description = "";
            _actualplugin = null;
            foreach ( Plugin plugin in IDE.GetPlugins() )
            {
                foreach ( var pluginTypes in plugin.PluginTypes )
                {
                    Module module_out = null;
                    // The module for this type may be absent, and then the name from the plugin's
                    // first config is kept.
                    plugin.Modules.TryGetValue(pluginTypes.Key, out module_out);
                    foreach ( Function function in pluginTypes.Value )
                    {
                        if ( function.name == _cmd )
                        {
                            // A command match is final, and the module's plain name, when found,
                            // overrides the config name.
                            if ( function.operation == "command" )
                            {
                                _description = function.description;
                                _actualplugin = function.plugin;
                                _plugin = function.plugin.PluginConfigs[0].Name;
                                if (module_out != null)
                                { 
                                    _plugin = module_out.PlainName;
                                }
                                return;
                            }
                            else if ( function.operation == "function" )
                            {
                                // A function match only supplies the description and stops this
                                // type's list; the search goes on, so a later match can still
                                // overwrite it.
                                _description = function.description;
                                break;
                            }
                        }
                    }
                }

                foreach ( PluginConfig config in plugin.PluginConfigs )
                {
                    foreach ( Function function in config.Commands )
                    {
                        Module module = null;
                        if ( function.name == _cmd && function.operation == "create" )
                        {
                            // For create commands the payload is cast to the module Type, and when
                            // that module exists its own name and description replace the
                            // function's.
                            plugin.Modules.TryGetValue((Type)function.payload, out module);
                            _description = function.description;
                            _actualplugin = function.plugin;
                            _plugin = function.plugin.PluginConfigs[0].Name;
                            if (module != null)
                            {
                                _plugin = module.PlainName;
                                _description = module.Description;
                            }
                            return;
                        }
                    }
                }
            }

            foreach ( KeyValuePair<Type, Dictionary<string, List<KeyboardMapping>>> pair in PluginManager.TypeMaps )
            {
                foreach ( KeyValuePair<string, List<KeyboardMapping>> pair2 in pair.Value )
                {
                    foreach ( KeyboardMapping mapping in pair2.Value )
                    {
                        if ( mapping.Command == _cmd )
                        {
                            // Types without a ModuleName attribute fall back to their full type
                            // name.
                            ModuleName name = (ModuleName)Attribute.GetCustomAttribute(pair.Key,typeof(ModuleName));
                            if ( name == null )
                            {
                                _plugin = pair.Key.FullName;
                            }
                            else
                            {
                                _plugin = name.plainname;
                            }
                            // A blank description becomes a single space, so callers testing for
                            // an empty string treat the command as resolved and skip their
                            // fallback.
                            if ( _description == "" )
                            {
                                _description = " ";
                            }
                            // A mapping match always leaves the owning Plugin null.
                            _actualplugin = null; // special case
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Records a new combination for the row chosen by double-click, and with no row selected
        /// it only clears the recording flag. Example: press Ctrl, then S, then release both; two
        /// packets are collected and the remap is saved on the tick that sees the last release.
        /// </summary>
        [Function("redefine_keys_tick", "ide_tick", "Process key binding tick", "command")]
        public void BuildKeyCombo()
        {
            if ( Current == null )
            {
                StartedRedefineKeys = false;
                return;
            }

            if (CurrentKeyCombo == null)
            {
                CurrentKeyCombo = new System.Collections.Generic.List<KeyEventPacket>();
            }

            foreach (KeyEventPacket packet in DesktopManager.get(WindowManager.CurrentDesktopID).KeyEvents)
            {
                // Matching by key keeps one packet per key, so held or repeated keys update the
                // existing entry instead of growing the list.
                KeyEventPacket found = CurrentKeyCombo.Find(x => x.key == packet.key);
                if (found == null)
                {
                    StartedRedefineKeys = true;
                    CurrentKeyCombo.Add(packet);
                }
                else
                {
                    found.down = packet.down;
                }
            }

            // The cell shows the combination while it builds, including keys already released.
            String current = KeyboardManager.BuildCurrentString(CurrentKeyCombo);
            ((Label)m_Grid[1, Current.row_index].Gadgets[0]).Caption = current;

            KeyEventPacket down = CurrentKeyCombo.Find(x => x.down);
            // A commit waits until every collected key is up, and StartedRedefineKeys stops a
            // fresh selection from committing before any key is pressed.
            if (down == null && StartedRedefineKeys)
            {
                StartedRedefineKeys = false;
                // Current.module is "global" for global rows or the resolved plugin name
                // otherwise, which is the same key FindRemap uses when the grid is built.
                KeyboardManager.AddRemap(Current.module, current, Current.command);
                ((GUIStyle)m_Grid[1, Current.row_index]).ContentColour = new Core.Utils.Colour(unchecked((UInt32)(-14540254)));
                CurrentKeyCombo.Clear();
                Current = null;
                // Tells the close handler to write remaps to disk.
                m_ChangeMade = true;
            }
        }

		/// <summary>
		/// Builds the grid in two passes sharing the row counter c: it first counts rows so the
		/// grid can be sized, then fills the global mappings from row 0 and the available commands
		/// after them.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			// A second activation while the window is open removes only itself and leaves the open
			// window untouched.
			if( ms_AlreadyOpen )
			{
				PluginManager.DeactivatePlugin(typeof(RedefineKeys),this);
				return;
			}

			m_ide = _ide;
		    m_WindowManager = _ide.WindowManager;

            // Subtraction binds tighter than the shift, so this centres the window: on a 1920-wide
            // screen, (1920 - 768) >> 1 = 576.
            int left = WindowManager.Width - WindowWidth >> 1;
            int top = WindowManager.Height - WindowHeight >> 1;

		    m_Window = new Window((eWindowFlags.Movable |
                                eWindowFlags.Sizable |
                                eWindowFlags.DisableBufferedRendering |
                                eWindowFlags.DisableLockTexture |
                                eWindowFlags.CustomStyleOnly));
			    m_Window.Title = "Available Commands";
		    m_Window.Left = new GUIAlignmentInput((int)left, eGUIAlignmentMode.Absolute, true);
		    m_Window.Top = new GUIAlignmentInput((int)top, eGUIAlignmentMode.Absolute, true);
		    m_Window.Width = new GUIAlignmentInput((int)WindowWidth, eGUIAlignmentMode.Absolute, true);
		    m_Window.Height = new GUIAlignmentInput((int)WindowHeight, eGUIAlignmentMode.Absolute, true);
		    
		    m_WindowManager.AddWindow(m_Window);

            // The four columns are plugin, key combo, command and description.
            m_Grid = new Grid(4, 1, "grid_container");

            m_Window.AddChildGadget(m_Grid);

            int maxrows = 0;
            // Counts only commands with a non-null default, the same filter the fill loop uses, so
            // the row count matches the rows filled.
            foreach ( KeyValuePair<String, InputDefault> var in PluginManager.AvailableCommands )
            {
                if ( var.Value != null )
                {
                    m_Grid.InsertRow(0, new GridLayout());
                    ++maxrows;
                }
            }

            // Each global entry gets one row keyed by its combo, and only the first mapping in
            // each list is shown.
            Dictionary<String,System.Collections.Generic.List<KeyboardMapping>> maps = IDE.GetGlobalKeyboardMappings();
            foreach (KeyValuePair<String, System.Collections.Generic.List<KeyboardMapping>> var in maps)
            {
                m_Grid.InsertRow(0, new GridLayout());
                ++maxrows;
            }

            // On close, remaps are saved only if a rebind was committed; then the module is
            // deactivated and the static flag cleared so the window can open again.
            m_Window.OnCloseComplete += () => 
            {
                if (m_ChangeMade)
                {
                    KeyboardManager.SaveInputJSON();
                }
                PluginManager.DeactivatePlugin(typeof(RedefineKeys), this);
                m_ChangeMade = false;
                ms_AlreadyOpen = false;
            };
                
            // Rows are sized at 30 units each, so 12 rows give a grid height of 360.
            m_Grid.MaxHeight = new GUIAlignmentInput((float)maxrows * 30, eGUIAlignmentMode.Absolute);
            m_Grid.Height = new GUIAlignmentInput((float)maxrows * 30, eGUIAlignmentMode.Absolute);
            m_Grid.ColumnSpacing = new GUIAlignmentInput(1, eGUIAlignmentMode.Absolute);
            m_Grid.RowSpacing = new GUIAlignmentInput(1, eGUIAlignmentMode.Absolute);
            m_Grid.ContentColour = Colour.Black;
            m_Grid.MarginColour = Colour.Black;
            m_Grid.MarginBottom = new GUIAlignmentInput(1, eGUIAlignmentMode.Absolute);

            int c = 0;
            foreach (KeyValuePair<String, System.Collections.Generic.List<KeyboardMapping>> pair in maps)
            {
                String plugin = "";
                String description = "";
                Plugin actualplugin = null;
                // Global rows are resolved by the first mapping's command, not by the combo key.
                GetPluginType(pair.Value[0].Command, out plugin, out description, out actualplugin);
                // When either the owner or the description is missing, the first registered
                // function for the command supplies both, using "Core" when the function has no
                // plugin; an unregistered command shows its own name as the description.
                if (plugin == "" || description == "")
                {
                    System.Collections.Generic.List<Function> out_list;
                    if (Command.GetCommands().TryGetValue(pair.Value[0].Command, out out_list))
                    {
                        foreach (Function function in out_list)
                        {
                            plugin = "Core";
                            if (function.plugin != null)
                            {
                                plugin = function.plugin.PluginConfigs[0].Name;
                            }
                            description = function.description;
                            break;
                        }
                    }
                    else
                    {
                        plugin = "Core";
                        description = pair.Value[0].Command;
                    }
                }

                String remapcommand = pair.Key;
                // Global remaps are stored under the module "global", and a non-empty result
                // replaces the default combo shown.
                String remap = KeyboardManager.FindRemap("global", pair.Value[0].Command);
                if (remap != "" )
                {
                    remapcommand = remap;
                }
                
                // Declared inside the loop, so each row's double-click handler captures its own
                // lookup and row index.
                KeyMapLookup store = new KeyMapLookup(actualplugin,"global",remapcommand, pair.Key, pair.Value[0].Command, c);

                Label keydisplay = new Label(remapcommand);
                m_Grid[0, c] = new Label(plugin);
                m_Grid[1, c] = keydisplay;
                m_Grid[1, c].GUIFlags |= eGUIFlags.AcceptsKeyboardInput;
                // Selects the row for rebinding: the previously selected cell gets the normal row
                // colour back, this cell gets the selection colour, and the following ticks record
                // into it.
                m_Grid[1, c].OnMouseLeftDoubleClick += delegate(float _mousex, float _mousey, eMouseButtons _buttons) 
                {
                    if (Current != null)
                    {
                        ((GUIStyle)m_Grid[1, Current.row_index]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                    }
                    ((GUIStyle)m_Grid[1, store.row_index]).ContentColour = new Core.Utils.Colour(unchecked((uint)-11513776));
                    Current = store;
                };
                m_Grid[2, c] = new Label(pair.Value[0].Command);
                m_Grid[3, c] = new Label(description);

                ((GUIStyle)m_Grid[0, c]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                ((GUIStyle)m_Grid[1, c]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                ((GUIStyle)m_Grid[2, c]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                ((GUIStyle)m_Grid[3, c]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                ++c;
            }

            foreach (KeyValuePair<String, InputDefault> pair in PluginManager.AvailableCommands)
            {
                if (pair.Value != null)
                {
                    String key = pair.Key;

                    String plugin = "";
                    String description = "";

                    Plugin actualplugin = null;
                    GetPluginType(pair.Key, out plugin, out description, out actualplugin);

                    // Unlike the global rows, only a missing description triggers the fallback,
                    // and plugin stays as GetPluginType left it if no function is registered.
                    if (description == "")
                    {
                        System.Collections.Generic.List<Function> out_list;
                        if (Command.GetCommands().TryGetValue(pair.Key, out out_list))
                        {
                            foreach (Function function in out_list)
                            {
                                plugin = function.plugin != null ? function.plugin.PluginConfigs[0].Name : "Core";
                                description = function.description;
                                break;
                            }
                        }
                    }

                    String k = pair.Value.InputCombo;
                    // Remaps for these rows are looked up under the resolved plugin name, which is
                    // also stored as the row's module for AddRemap.
                    String remap = KeyboardManager.FindRemap(plugin, key);
                    if (remap != "")
                    {
                        k = remap;
                    }
                    // The lookup keeps both the combo shown and the default InputCombo.
                    KeyMapLookup store = new KeyMapLookup(actualplugin, plugin, k, pair.Value.InputCombo, key, c);

                    m_Grid[0, c] = new Label(plugin);
                    m_Grid[1, c] = new Label(k);
                    m_Grid[1, c].GUIFlags |= eGUIFlags.AcceptsKeyboardInput;
                    m_Grid[1, c].OnMouseLeftDoubleClick += delegate(float _mousex, float _mousey, eMouseButtons _buttons) 
                    {
                        if (Current != null)
                        {
                            ((GUIStyle)m_Grid[1, Current.row_index]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                        }
                        ((GUIStyle)m_Grid[1, store.row_index]).ContentColour = new Core.Utils.Colour(unchecked((uint)-11513776));
                        Current = store;
                    };
                    m_Grid[2, c] = new Label(pair.Key);
                    m_Grid[3, c] = new Label(description);

                    ((GUIStyle)m_Grid[0, c]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                    ((GUIStyle)m_Grid[1, c]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                    ((GUIStyle)m_Grid[2, c]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                    ((GUIStyle)m_Grid[3, c]).ContentColour = new Core.Utils.Colour(unchecked((uint)-14540254));
                    ++c;
                }
            }
            // Set last, after the grid is filled.
            ms_AlreadyOpen = true;
		}

		void callback( float _mousex, float _mousey, eMouseButtons _buttons )
		{
		}

        int WindowWidth = 768;
        int WindowHeight = 400;

		ModulePackage m_ide;
		IWindowInterface m_WindowManager;
        Window m_Window;
        Grid m_Grid;
        bool m_ChangeMade = false;

        /// <summary>
        /// Per-row record that links a grid row to the module key, command and combos used when
        /// that row is rebound.
        /// </summary>
        internal class KeyMapLookup
        {
            internal KeyMapLookup(Plugin _plugin, String _mod, String _key, String _original_combo, String _cmd, int _index)
            {
                plugin = _plugin;
                module = _mod;
                keypress = _key;
                command = _cmd;
                row_index = _index;
                original_combo = _original_combo;
            }
            internal String module;
            internal String keypress;
            internal String command;
            internal int row_index;
            internal Plugin plugin;
            internal String original_combo;
        }

        /// <summary>
        /// The row selected for rebinding, or null; a double-click sets it and a committed combo
        /// clears it.
        /// </summary>
        KeyMapLookup Current = null;

        /// <summary>
        /// Keys collected for the combination being recorded; the list is created on first use and
        /// cleared after each commit.
        /// </summary>
        System.Collections.Generic.List<KeyEventPacket> CurrentKeyCombo = null;
        bool StartedRedefineKeys = false;

        bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only marks the instance disposed, and a repeat call returns at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true;
        }
        ~RedefineKeys()
        {
            Dispose(false);
        }
	}
}
