/*
 * Keeps a debugger toolbar's buttons in step with the connection and run/break state, and turns
 * button clicks into DebuggerManager events. The constructor subscribes handlers to
 * DebuggerManager events and builds the layout; once the layout exists, Callback_LayoutCreated
 * wires each button and syncs it through ConnectionChanged. Click handlers such as Continue and
 * Break only raise the shared event while connected. The matching Other* handlers respond to those
 * events, including ones this toolbar raised, by updating m_running and enabling or disabling
 * buttons. m_connection and m_running are the shared state, and Destroy unsubscribes everything
 * the constructor added.
 */
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Networking;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
    public class Debugger_Toolbar : ScrollPanel, IGadget, IDebugView
    {
        #region Members
        private Window m_closeDialog;
        /// <summary>
        /// Last connection state passed to ConnectionChanged; it holds the enum default until the
        /// first call.
        /// </summary>
        private eConnectionState m_connection;
        public bool Connected
        {
            get
            {
                return m_connection == eConnectionState.Connected;
            }
        }
        /// <summary>
        /// The toolbar's own record of whether the game is running. With Connected, it decides
        /// whether run and step, or break and stop, are enabled.
        /// </summary>
        private bool m_running = true;
        #endregion

        #region Constructor
        /// <summary>
        /// Subscribes to the shared debugger events first and then loads the "Debugger_Toolbar"
        /// layout, so button wiring depends on the layout containing gadgets with the names looked
        /// up below.
        /// </summary>
        public Debugger_Toolbar()
        {
            ScrollPanelFlags =
                eScrollPanelFlags.None |
                eScrollPanelFlags.None;

            DebuggerManager.OnContinue.DoEveryTime(OtherContinue);
            DebuggerManager.OnBreak.DoEveryTime(OtherBreak);
            DebuggerManager.OnRestartGame.DoEveryTime(OtherRestartGame);
            DebuggerManager.OnToggleRealtimeUpdates.DoEveryTime(OtherToggleRealtime);
            DebuggerManager.OnConnectionChanged.DoEveryTime(ConnectionChanged);

            // Registered before AddLayout so the button wiring is already in place when the layout
            // is created.
            OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

            LayoutID id = LayoutManager.RetrieveLayoutID("Debugger_Toolbar");
            AddLayout(LayoutManager.RetrieveLayout(id), null);
        }
        #endregion

        #region IDebugController_Toolbar Members
        /// <summary>
        /// The order matters: ConnectionChanged may clear m_running when leaving Connected, and the
        /// next line then restores it to true for the next session.
        /// </summary>
        public void Reset()
        {
            ConnectionChanged(eConnectionState.Disconnected);
            m_running = true;
        }
        #endregion

        #region Layout System Callbacks
        /// <summary>
        /// Gives each button a provisional enabled state and a click handler, skipping any button
        /// the layout lacks. The final ConnectionChanged call then overwrites these states from the
        /// live connection.
        /// </summary>
        private void Callback_LayoutCreated()
        {
            Button btn_run = FindGadget<Button>("btn_run");
            Button btn_break = FindGadget<Button>("btn_break");
            Button btn_restart = FindGadget<Button>("btn_restart");
            Button btn_step_into = FindGadget<Button>("btn_step_into");
            Button btn_step_over = FindGadget<Button>("btn_step_over");
            Button btn_step_out = FindGadget<Button>("btn_step_out");
            ToggleButton btn_realtime = FindGadget<ToggleButton>("btn_realtime");
            Button btn_close = FindGadget<Button>("btn_close");

            if (btn_run != null)
            {
                btn_run.Deactivated = true;
                btn_run.OnButtonClick.DoEveryTime(Continue);
            }
            if (btn_break != null)
            {
                btn_break.Deactivated = !Connected;
                btn_break.OnButtonClick.DoEveryTime(Break);
            }
            if (btn_restart != null)
            {
                btn_restart.Deactivated = !Connected;
                btn_restart.OnButtonClick.DoEveryTime(RestartGame);
            }
            if (btn_step_into != null)
            {
                btn_step_into.Deactivated = true;
                btn_step_into.OnButtonClick.DoEveryTime(StepInto);
            }
            if (btn_step_over != null)
            {
                btn_step_over.Deactivated = true;
                btn_step_over.OnButtonClick.DoEveryTime(StepOver);
            }
            if (btn_step_out != null)
            {
                btn_step_out.Deactivated = true;
                btn_step_out.OnButtonClick.DoEveryTime(StepOut);
            }
            if (btn_realtime != null)
            {
                btn_realtime.Deactivated = !Connected;
                btn_realtime.OnButtonClick.DoEveryTime(ToggleRealtime);
            }
            if (btn_close != null)
            {
                // Declared as null first so the lambda can refer to itself and unsubscribe from
                // btn_close once the user confirms.
                ButtonClick onCloseClick = null;
                onCloseClick = () =>
                {
                    string dialogText = this.Connected ? "Debugger_CloseMessage_Game" : "Debugger_CloseMessage_NoGame";

                    // Triggering this multiple times is weird, so destroy any preceeding instances.
                    if (m_closeDialog != null)
                        m_closeDialog.Close(eWindowCloseReason.Cancel);

                    // The dialog is placed on the desktop containing a point on this toolbar. The
                    // setting path given lets a saved choice answer it automatically; any choice
                    // other than No closes the debugger module.
                    m_closeDialog = GUI.Gadgets.ConfirmDialog.ShowDialog("OKCancelDialog", (choice) =>
                    {
                        if (choice == GUI.Gadgets.ConfirmDialog.eResult.No)
                            return;

                        // Removing the handler and deactivating the button stop a second close
                        // from being requested while the module shuts down.
                        btn_close.OnButtonClick.Remove(onCloseClick);
                        btn_close.Deactivated = true;
                        DebuggerModule.Close();
                    }, dialogText,
                    "Dialog_AreYouSure", "machine.General Settings.Debugging.AutomaticCloseChoice",
                    true, DesktopManager.FindContainingDesktop(new ipoint(this.AbsoluteMouseInputRect.x, this.AbsoluteContentRect.y)));
                };
                btn_close.OnButtonClick.DoEveryTime(onCloseClick);
            }

            ConnectionChanged(DebuggerManager.Connection);
        }
        #endregion

        #region Connection & Run State
        /// <summary>
        /// Example: connected and running, then disconnected, so m_running becomes false and every
        /// button is disabled. On reconnecting, run and the step buttons enable while break and
        /// stop stay disabled, until an OnContinue event arrives.
        /// </summary>
        private void ConnectionChanged(eConnectionState _connection)
        {
            // m_running is cleared only on a transition away from Connected, not on every
            // non-connected update.
            if (m_connection == eConnectionState.Connected && _connection != eConnectionState.Connected)
            {
                m_running = false;
            }
            m_connection = _connection;

            Button btn_run = FindGadget<Button>("btn_run");
            Button btn_break = FindGadget<Button>("btn_break");
            Button btn_restart = FindGadget<Button>("btn_restart");
            Button btn_stop = FindGadget<Button>("btn_stop");
            Button btn_step_into = FindGadget<Button>("btn_step_into");
            Button btn_step_over = FindGadget<Button>("btn_step_over");
            Button btn_step_out = FindGadget<Button>("btn_step_out");
            Button btn_realtime = FindGadget<ToggleButton>("btn_realtime");

            // Rule: run and the step buttons need a connection and a paused game, while break and
            // stop need a connection and a running game.
            if (btn_run != null) { btn_run.Deactivated = !Connected || m_running; }
            if (btn_break != null) { btn_break.Deactivated = !Connected || !m_running; }
            if (btn_restart != null) { btn_restart.Deactivated = !Connected; }
            if (btn_stop != null) { btn_stop.Deactivated = !Connected || !m_running; }
            if (btn_step_into != null) { btn_step_into.Deactivated = !Connected || m_running; }
            if (btn_step_over != null) { btn_step_over.Deactivated = !Connected || m_running; }
            if (btn_step_out != null) { btn_step_out.Deactivated = !Connected || m_running; }

            if (btn_realtime != null)
            {
                btn_realtime.Deactivated = !Connected;
                // The pressed state comes from DebuggerManager.RealtimeUpdates rather than from
                // the button's own state.
                btn_realtime.Pressed = DebuggerManager.RealtimeUpdates;
            }
        }

        /// <summary>
        /// Does not touch buttons directly: OtherContinue is subscribed to OnContinue, so the state
        /// change comes back through the event for this toolbar and any other listener.
        /// </summary>
        private void Continue()
        {
            if (DebuggerManager.Connection != eConnectionState.Connected)
                return;

            if (DebuggerManager.OnContinue.HasListeners)
            {
                DebuggerManager.OnContinue.Throw();
            }
        }
        /// <summary>
        /// m_running is updated even while disconnected, so a later ConnectionChanged uses it. The
        /// buttons change only while connected.
        /// </summary>
        private void OtherContinue()
        {
            m_running = true;

            if (Connected == false)
                return;

            Button btn_run = FindGadget<Button>("btn_run");
            Button btn_break = FindGadget<Button>("btn_break");
            if (btn_run != null) { btn_run.Deactivated = true; }
            if (btn_break != null) { btn_break.Deactivated = false; }

            Button btn_step_into = FindGadget<Button>("btn_step_into");
            Button btn_step_over = FindGadget<Button>("btn_step_over");
            Button btn_step_out = FindGadget<Button>("btn_step_out");
            if (btn_step_into != null) { btn_step_into.Deactivated = true; }
            if (btn_step_over != null) { btn_step_over.Deactivated = true; }
            if (btn_step_out != null) { btn_step_out.Deactivated = true; }
        }
        /// <summary>
        /// Mirrors Continue: the button changes come back through OtherBreak.
        /// </summary>
        private void Break()
        {
            if (DebuggerManager.Connection != eConnectionState.Connected)
                return;

            if (DebuggerManager.OnBreak.HasListeners)
            {
                DebuggerManager.OnBreak.Throw();
            }
        }
        /// <summary>
        /// The inverse of OtherContinue: the game is paused, so run and stepping are enabled and
        /// break is disabled.
        /// </summary>
        private void OtherBreak()
        {
            m_running = false;

            if (Connected == false)
                return;

            Button btn_run = FindGadget<Button>("btn_run");
            Button btn_break = FindGadget<Button>("btn_break");
            if (btn_run != null) { btn_run.Deactivated = false; }
            if (btn_break != null) { btn_break.Deactivated = true; }

            Button btn_step_into = FindGadget<Button>("btn_step_into");
            Button btn_step_over = FindGadget<Button>("btn_step_over");
            Button btn_step_out = FindGadget<Button>("btn_step_out");
            if (btn_step_into != null) { btn_step_into.Deactivated = false; }
            if (btn_step_over != null) { btn_step_over.Deactivated = false; }
            if (btn_step_out != null) { btn_step_out.Deactivated = false; }
        }
        private void RestartGame()
        {
            if (DebuggerManager.Connection != eConnectionState.Connected)
                return;

            if (DebuggerManager.OnRestartGame.HasListeners)
            {
                DebuggerManager.OnRestartGame.Throw();
            }
        }
        /// <summary>
        /// A restart leaves the game running, so it reuses OtherContinue's button states once
        /// connected.
        /// </summary>
        private void OtherRestartGame()
        {
            m_running = true;

            if (Connected == false)
                return;

            OtherContinue();
        }
        #endregion

        #region Stepping
        /// <summary>
        /// Marks the game paused before the connection check. No run-state event follows here, so
        /// the buttons keep their current states. StepOver and StepOut follow the same pattern.
        /// </summary>
        private void StepInto()
        {
            m_running = false;

            if (DebuggerManager.Connection != eConnectionState.Connected)
                return;

            if (DebuggerManager.OnStepInto.HasListeners)
            {
                DebuggerManager.OnStepInto.Throw();
            }
        }
        private void StepOver()
        {
            m_running = false;

            if (DebuggerManager.Connection != eConnectionState.Connected)
                return;

            if (DebuggerManager.OnStepOver.HasListeners)
            {
                DebuggerManager.OnStepOver.Throw();
            }
        }
        private void StepOut()
        {
            m_running = false;

            if (DebuggerManager.Connection != eConnectionState.Connected)
                return;

            if (DebuggerManager.OnStepOut.HasListeners)
            {
                DebuggerManager.OnStepOut.Throw();
            }
        }
        #endregion

        #region Realtime Updates
        /// <summary>
        /// The value broadcast is the button's Pressed state when the click handler runs.
        /// OtherToggleRealtime then applies it back to the button.
        /// </summary>
        private void ToggleRealtime()
        {
            if (DebuggerManager.Connection != eConnectionState.Connected)
                return;

            ToggleButton btn_realtime = FindGadget<ToggleButton>("btn_realtime");
            if (btn_realtime == null)
                return;

            bool newState = btn_realtime.Pressed;
            if (DebuggerManager.OnToggleRealtimeUpdates.HasListeners)
            {
                DebuggerManager.OnToggleRealtimeUpdates.Throw(newState);
            }
        }

        /// <summary>
        /// Keeps the toggle button in step with realtime changes raised anywhere, but ignores them
        /// while disconnected. ConnectionChanged resyncs the button later.
        /// </summary>
        private void OtherToggleRealtime(bool _enabled)
        {
            if (Connected == false)
                return;

            ToggleButton btn_realtime = FindGadget<ToggleButton>("btn_realtime");
            if (btn_realtime == null)
                return;
            btn_realtime.Pressed = _enabled;
        }
        #endregion

        #region Saving and Loading
        /// <summary>
        /// Loading, layout insertion and saving are all delegated to LayoutManager's generic
        /// helpers for this gadget type.
        /// </summary>
        public void Load(System.Xml.XmlElement _node)
        {
            LayoutManager.BasicLoad<Debugger_Toolbar>(this, _node);
        }

        public void AddLayout(System.Xml.XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout<Debugger_Toolbar>(this, _node, _layout);
        }

        public System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion

        #region Destroy
        /// <summary>
        /// Removes every handler the constructor added before the base destroy, so DebuggerManager
        /// events stop reaching this gadget.
        /// </summary>
        public override void Destroy()
        {
            DebuggerManager.OnContinue.Remove(OtherContinue);
            DebuggerManager.OnBreak.Remove(OtherBreak);
            DebuggerManager.OnRestartGame.Remove(OtherRestartGame);
            DebuggerManager.OnToggleRealtimeUpdates.Remove(OtherToggleRealtime);
            DebuggerManager.OnConnectionChanged.Remove(ConnectionChanged);

            base.Destroy();
        }
        #endregion
    }
}
