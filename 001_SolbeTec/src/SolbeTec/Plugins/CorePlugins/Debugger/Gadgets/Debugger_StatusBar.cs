/*
 * Shows the target's memory use, its sampled frame rate and a connection icon. DebuggerManager
 * stats and connection events update the gadgets, which are looked up in Callback_LayoutCreated.
 * The handlers skip any gadget that is still null, so events that arrive before that lookup change
 * nothing. Clicking the icon while it shows the "off" style asks DebuggerManager to reconnect.
 * m_hasHadConnection separates a first pending state from a pending state after a connection was
 * lost.
 */
using System;
using System.Xml;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Networking;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.CorePlugins.Debugger.Gadgets
{
    public class Debugger_StatusBar : GUIBase, IGadget, IDebugView
    {
        private Label m_memory = null;
        private Label m_fps = null;

        /// <summary>
        /// Set on the first Connected state and cleared only by Reset.
        /// </summary>
        private bool m_hasHadConnection = false;

        private Image m_connection;
        
        public Debugger_StatusBar()
        {
            DebuggerManager.OnStatsUpdated += StatsUpdated;
            DebuggerManager.OnConnectionChanged += ConnectionChanged;

            // Gadget lookups and the initial display happen in the layout-created callback.
            OnLayoutCreated += new EmptyCallback(Callback_LayoutCreated);
            
            LayoutID layout = LayoutManager.RetrieveLayoutID("Debugger_StatusBar");
            AddLayout(LayoutManager.RetrieveLayout(layout), null);

            HandleMouseEvents = true;
        }

        /// <summary>
        /// Forgets earlier connections and shows empty stats and a disconnected icon.
        /// </summary>
        public void Reset()
        {
            m_hasHadConnection = false;
            StatsUpdated(new TargetStats());
            ConnectionChanged(eConnectionState.Unconnected);
        }

        void Callback_LayoutCreated()
        {
            m_memory = base.FindGadget<Label>("label_memory");
            m_fps = base.FindGadget<Label>("label_fps");

            m_connection = base.FindGadget<Image>("image_connection");
            // The style name serves as the state: a reconnect is requested only while the icon
            // shows "off".
            m_connection.OnMouseDown += (float _x, float _y, eMouseButtons _mb) =>
            {
                if (m_connection.StyleName == "debugger_image_connection_off")
                {
                    DebuggerManager.Reconnect();
                }
            };

            // Fills in current values right away instead of waiting for the next event.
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
                else if (_connection == eConnectionState.Pending)
                {
                    // Pending after an earlier connection is shown as closed, and clicking it
                    // reconnects; only the first attempt shows as pending.
                    if (m_hasHadConnection == false)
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
                else if (_connection == eConnectionState.Closed || _connection == eConnectionState.Unconnected )
                {
                    m_connection.StyleName = "debugger_image_connection_off";
                    m_connection.ToolTipLocalisationCaption = "Debugger_Connection_Closed";
                }
            }

        }

        /// <summary>
        /// Memory is shown as a KB figure followed by an MB figure, both formatted by
        /// DebuggerHelpers.PrettyBytes. A negative sampled frame rate is shown as 0.
        /// </summary>
        void StatsUpdated(TargetStats _stats)
        {
            if (m_memory != null)
            {
                m_memory.Caption = string.Format("{0} KB ({1} MB)", DebuggerHelpers.PrettyBytes(_stats.MemUsed), DebuggerHelpers.PrettyBytes(_stats.MemUsed, 2, true));
            }

            if (m_fps != null)
            {
                m_fps.Caption = Math.Max(0, _stats.SampledFps).ToString();    
            }
        }

        /// <summary>
        /// Removes both event subscriptions so DebuggerManager no longer calls into this gadget.
        /// </summary>
        public override void Destroy()
        {
            DebuggerManager.OnStatsUpdated -= StatsUpdated;
            DebuggerManager.OnConnectionChanged -= ConnectionChanged;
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
