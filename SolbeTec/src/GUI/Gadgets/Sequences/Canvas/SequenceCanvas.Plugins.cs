/*
 * Finds every concrete class in the calling assembly that implements ISequenceCanvasPlugin,
 * creates one instance of each and passes canvas events on to them. Mouse-down, mouse-over,
 * shortcut, context-menu and double-click queries stop at the first plugin that returns true, so
 * list order decides precedence, while move, update and render reach every plugin. The plugin that
 * claims a mouse-down is kept in m_mousePlugin, and only it gets the matching mouse-up or cancel.
 * Each dispatcher returns early while m_plugins is null, such as before InstantiatePlugins or
 * after DisposePlugins.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using System.Linq;
using System.Reflection;
using SolbeTec.GUI.Gadgets.Sequences.Plugins;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas
    {
        /// <summary>
        /// Create the instances of the plugins, and pass the canvas reference.
        /// </summary>
        private void InstantiatePlugins()
        {
            // GetCallingAssembly is the assembly of the method that called InstantiatePlugins, so
            // only plugin types defined there are found; abstract classes and interfaces are
            // filtered out because they cannot be instantiated.
            IList<TypeInfo> sequencePlugins = Assembly.GetCallingAssembly().DefinedTypes
                .Where(t => t is not null && t.IsClass && !t.IsAbstract && typeof(ISequenceCanvasPlugin).IsAssignableFrom(t))
                .ToList();

            m_plugins = new List<ISequenceCanvasPlugin>(sequencePlugins.Count);
            foreach (var _tp in sequencePlugins) {
                // CreateInstance needs a public parameterless constructor; a plugin type without
                // one throws here.
                ISequenceCanvasPlugin plug = (ISequenceCanvasPlugin)System.Activator.CreateInstance(_tp);
                m_plugins.Add(plug);
                plug.Initialize(this);
            }
        }

        private void CancelPlugins()
        {
            if (m_mousePlugin == null) return;

            // Clearing the owner after cancelling means a later MouseUpPlugins call does nothing
            // for this interaction.
            m_mousePlugin.CancelAction();
            m_mousePlugin = null;
        }

        private bool MouseDownPlugins(float _x, float _y, eMouseButtons _b)
        {
            if (m_plugins == null) return false;

            foreach (var plugin in m_plugins) {
                // The first plugin that accepts the press owns it until mouse-up or cancel; later
                // plugins never see it.
                if (plugin.OnMouseDown(_x, _y, _b)) {
                    m_mousePlugin = plugin;
                    return true;
                }
            }

            return false;
        }

        private ISequenceCanvasPlugin MouseOverPlugin(float _x, float _y)
        {
            if (m_plugins == null) return null;

            foreach (var plugin in m_plugins) {
                // CalculateMouseAction stores this result, and ChangeCursor then reads that
                // plugin's CurrentCursor.
                if (plugin.OnMouseOver(_x, _y)) {
                    return plugin;
                }
            }

            return null;
        }

        private void MouseMovePlugins(float _x, float _y, float _deltax, float _deltay)
        {
            if (m_plugins == null) return;

            foreach (var plugin in m_plugins) {
                // Moves go to every plugin, not only the one that owns the current press.
                plugin.OnMouseMove(_x, _y, _deltax, _deltay);
            }
        }

        private void MouseUpPlugins(float _x, float _y)
        {
            if (m_mousePlugin == null) return;

            m_mousePlugin.OnMouseUp(_x, _y);
            m_mousePlugin = null;
        }

        private void UpdatePlugins()
        {
            if (m_plugins == null) return;

            foreach (var plugin in m_plugins) {
                plugin.OnUpdate();
            }
        }

        private void RenderPlugins(System.TimeSpan _deltatime)
        {
            if (m_plugins == null) return;

            foreach (var plugin in m_plugins) {
                plugin.OnRender(_deltatime);
            }
        }

        public bool PluginConsumeKeyboardShortcut(string _input)
        {
            if (m_plugins == null) return false;

            foreach (var plugin in m_plugins) {
                if (plugin.ConsumeKeyboardShortcut(_input))
                    return true;
            }

            return false;
        }

        public bool ShowPluginContextMenu()
        {
            if (m_plugins == null) return false;

            foreach (var plugin in m_plugins) {
                if (plugin.ShowContextMenu())
                    return true;
            }

            return false;
        }

        public bool PluginDoubleClick()
        {
            if (m_plugins == null) return false;

            foreach (var plugin in m_plugins) {
                if (plugin.OnDoubleClick())
                    return true;
            }

            return false;
        }

        private void DisposePlugins()
        {
            if (m_plugins == null) return;

            foreach (var plugin in m_plugins) {
                plugin.Dispose();
            }

            // After this every dispatcher is a no-op until InstantiatePlugins runs again.
            m_plugins = null;
        }
    }
}
