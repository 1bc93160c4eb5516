/*
 * Shows the target's memory use, frame rate and connection state in a status bar, updated from
 * DebuggerManager's OnStatsUpdated and OnConnectionChanged events. The labels and the image are
 * looked up in Callback_LayoutCreated, and both handlers skip work while those fields are still
 * null. m_hasHadConnection separates a first connection attempt, shown as pending, from a
 * reconnect after a loss, shown as off. Clicking the image while it shows the off style asks
 * DebuggerManager to reconnect.
 */
using System;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;

using SolbeTec.GMDebug.Networking;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
    public class Debugger_StatusBar : GUIBase, IGadget, IDebugView
    {
        Label m_memory;
        Label m_fps;
        /// <summary>
        /// Set on Connected and cleared only by Reset; it decides how Connecting is displayed.
        /// </summary>
        bool m_hasHadConnection = false;
        Image m_connection;

        public Debugger_StatusBar()
        {
            DebuggerManager.OnStatsUpdated.DoEveryTime(this.StatsUpdated);
            DebuggerManager.OnConnectionChanged.DoEveryTime(this.ConnectionChanged);
            // The layout callback is registered before the layout is added below.
            OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

            LayoutID lay_def = LayoutManager.RetrieveLayoutID("Debugger_StatusBar");
            AddLayout(LayoutManager.RetrieveLayout(lay_def), null);

            HandleMouseEvents = true;
        }

        public void Reset()
        {
            m_hasHadConnection = false;
            // Pushes default stats and an error state so the display shows no connection and empty
            // values.
            StatsUpdated(new TargetStats());
            ConnectionChanged(eConnectionState.ConnectionError);
        }

        void Callback_LayoutCreated()
        {
            m_memory = FindGadget<Label>("label_memory");
            m_fps = FindGadget<Label>("label_fps");
            m_connection = FindGadget<Image>("image_connection");

            m_connection.OnMouseDown.DoEveryTime((float _x, float _y, eMouseButtons _mb) =>
            {
                // Reconnection is only requested while the image shows the off style; the check
                // compares the style name string.
                if ("debugger_image_connection_off" == m_connection.StyleName)
                {
                    DebuggerManager.Reconnect();
                }
            });

            // Fills the display from the current manager state instead of waiting for the next
            // event.
            StatsUpdated(DebuggerManager.GetStats());
            ConnectionChanged(DebuggerManager.Connection);
        }

        void ConnectionChanged(eConnectionState _connection)
        {
            if (m_connection != null)
            {
                if (_connection == eConnectionState.Connected)
                {
                    m_hasHadConnection = true;
                    m_connection.StyleName = "debugger_image_connection_on";
                    m_connection.ToolTipLocalisationCaption = "Debugger_Connection_Active";
                }
                else if (_connection == eConnectionState.Connecting)
                {
                    // Connecting before any connection shows pending; after a lost connection it
                    // shows off, the same as a disconnect.
                    if (!m_hasHadConnection)
                    {
                        m_connection.StyleName = "debugger_image_connection_pending";
                        m_connection.ToolTipLocalisationCaption = "Debugger_Connection_Pending";
                    }
                    else
                    {
                        m_connection.StyleName = "debugger_image_connection_off";
                        m_connection.ToolTipLocalisationCaption = "Debugger_Connection_Closed";
                    }
                }
                else if (_connection == eConnectionState.Disconnected || _connection == eConnectionState.ConnectionError)
                {
                    m_connection.StyleName = "debugger_image_connection_off";
                    m_connection.ToolTipLocalisationCaption = "Debugger_Connection_Closed";
                }
            }
        }

        void StatsUpdated(TargetStats _stats)
        {
            if (m_memory != null)
            {
                // Memory is shown twice from the same byte count: once as KB and once as MB.
                m_memory.Caption = string.Format("{0} KB ({1} MB)", DebuggerHelpers.PrettyBytes(_stats.MemUsed, 1, false), DebuggerHelpers.PrettyBytes(_stats.MemUsed, 2, true));
            }

            if (m_fps != null)
            {
                // Negative frame rates are shown as 0.
                m_fps.Caption = Math.Max(0, _stats.SampledFps).ToString();
            }
        }

        public override void Destroy()
        {
            // Unsubscribes both manager handlers so a destroyed status bar is no longer updated.
            DebuggerManager.OnStatsUpdated.Remove(StatsUpdated);
            DebuggerManager.OnConnectionChanged.Remove(ConnectionChanged);
            base.Destroy();
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<Debugger_StatusBar>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout<Debugger_StatusBar>(this, _node, _layout);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
    }
}
