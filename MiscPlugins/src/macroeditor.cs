using Core.CoreOS.Graphics;
using CorePlugins.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.MiscPlugins
{
#if WINDOWS
    [Module("Macro Editor", "Allows you to view the Macros")]
    class MacroEditor : IProvideIDE, IDisposable, IShortcutContext
    {
        private ModulePackage m_ide = null;
        private static Window m_window = null;
        
        public ModulePackage Package
        {
            get
            {
                return m_ide;
            }
        }

        #region dispose
        private bool disposed = false;
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }
        ~MacroEditor()
        {
            Dispose(disposing: false);
        }
        #endregion

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            if(m_window == null)
            {
                m_window = NewWindow();
            }
            else
            {
                _ide.WindowManager.SetFocus(m_window, true);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
            if (m_window == null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
        }

        public Window NewWindow()
        {
            Window window = m_ide.WindowManager.CreateLayout("MacroEditor").First() as Window;
            
            TableListBox _list = window.FindGadget<TableListBox>("macros");
            if (_list == null)
            {
                return null;
            }

            _list.ScrollPanelFlags = eScrollPanelFlags.HorizontalScrollBar | eScrollPanelFlags.VerticalScrollBar;
            m_ide.WindowManager.AddWindow(window, dock_below_file_browser: false);
            var enumerable = SolbeTec.Core.Utils.MacroExpansion.GetMacros().OrderBy((KeyValuePair<string, string> t) => t.Key);
            foreach (KeyValuePair<string, string> key_value_pair in enumerable)
            {
                TextBox _m = new TextBox
                {
                    Text = "${" + key_value_pair.Key + "}",
                    StyleName = "runtime_location",
                    ReadOnly = true
                };
                TextBox _v = new TextBox
                {
                    Text = key_value_pair.Value,
                    StyleName = "runtime_location",
                    ReadOnly = true
                };
                GUIBase[] _row = new GUIBase[2] { _m, _v };
                GridLayout[] _gridLayouts = new GridLayout[] { new GridLayout(30f, eGridLayoutMode.WeightedFill),
                                                               new GridLayout(70f, eGridLayoutMode.WeightedFill) };
                _list.AddRow(_row, _gridLayouts);
            }

            _list.UpdateRowColouring();

            window.OnCloseComplete.DoEveryTime(() =>
            {
                m_window = null;
            });

            return window;
        }
    }
#endif
}
