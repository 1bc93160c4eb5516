/*
 * Shows source tabs for script locations that the debugger reports, marks the current debug line,
 * and pops up the value of the variable under the mouse. DebuggerManager events drive it:
 * OnViewSource opens or activates a tab through DebuggerViewSource, OnContinue and OnRestartGame
 * clear the debug line, OnConnectionChanged switches every open document between read-only and
 * writable, and OnJsInstancesUpdated forces a fresh hover lookup. Mouse-over events on each editor
 * panel feed MouseOverCodeEditor, which throttles lookups, fills the popup labels and sets
 * m_variableValue. TickCodeTooltip then shows, moves or hides the popup from that field alone.
 * m_views maps each resource to its tab and loses its entry when the tab is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using FendaRen;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GMDebug.Networking;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
    public class Debugger_SourceView : GUIBase, IGadget, IDebugView
    {
        /// <summary>
        /// Minimum gap between two variable lookups; hover events inside this window only
        /// reposition the popup.
        /// </summary>
        private const int TICK_HOVER_MS = 100;
        /// <summary>
        /// Keyed by the subresource when there is one, else by the resource. Entries are added in
        /// DebuggerViewSource and removed by the tab's OnBeginDestroyed handler with the same key.
        /// </summary>
        private IDictionary<ResourceBase, cSourceView> m_views;
        private TabControl m_tabControl;
        private Label m_none;
        /// <summary>
        /// Document that holds the debug-line marker. At most one is tracked, because each new
        /// assignment first removes the marker from the previous one.
        /// </summary>
        private DocumentView m_currentDebugView;
        /// <summary>
        /// Text for the hover popup. Null means the popup should be hidden, and TickCodeTooltip
        /// acts on exactly that.
        /// </summary>
        private string m_variableValue;
        /// <summary>
        /// Last expression that was looked up successfully. A hover on the same name reuses the
        /// shown value instead of asking the debugger again.
        /// </summary>
        private string m_expressionUnderCursor;

        //Popup
        [CSS("window_offset_x")]
        public GUIAlignmentInput WindowOffsetX { get; set; }

        [CSS("window_offset_y")]
        public GUIAlignmentInput WindowOffsetY { get; set; }

        private PopupWindow m_window;
        private StackPanel m_tipStack;
        private Label m_varNameLabel;
        private Label m_varValueLabel;

        /// <summary>
        /// Tracks whether the popup is open, so that activation and deactivation are only called on
        /// a change of state.
        /// </summary>
        private bool m_windowActive = false;
        /// <summary>
        /// Updated only after a successful lookup, so failed or repeated hovers do not restart the
        /// throttle window.
        /// </summary>
        private DateTime m_hoverTick;

        private const int kMaxTooltipLength = 1000;
        private const int kMaxTooltipStructMembers = 15;

        /// <summary>
        /// Starts true, which matches the default; the two toggle methods return early when the
        /// state is already the requested one.
        /// </summary>
        private bool m_areReadonly = true;

        /// <summary>
        /// The popup is built first and the own layout second. m_tabControl and m_none must exist
        /// before the closing DebuggerViewSource call, which adds a tab and hides the label.
        /// </summary>
        public Debugger_SourceView()
        {
            m_views = new Dictionary<ResourceBase, cSourceView>();

            m_window = new PopupWindow();
            m_window.StyleName = "debugger_source_popup";
            m_window.AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_SourceView_Popup")), null);
            m_window.LayoutCreated();
            m_tipStack = m_window.FindGadget<StackPanel>("panel", true);
            m_tipStack.OnRender.DoEveryTime(m_tipStack.RenderContent);
            m_varNameLabel = m_window.FindGadget<Label>("var_name", true);
            m_varValueLabel = m_window.FindGadget<Label>("var_value", true);

            // Starting the throttle at construction means hovers within the first 100 ms only tick
            // the popup.
            m_hoverTick = DateTime.Now;

            DebuggerManager.OnContinue.DoEveryTime(RemoveDebugLine);
            DebuggerManager.OnRestartGame.DoEveryTime(RemoveDebugLine);
            DebuggerManager.OnViewSource.DoEveryTime(DebuggerViewSource);
            DebuggerManager.OnConnectionChanged.DoEveryTime(DebuggerConnectionChanged);
            DebuggerManager.OnJsInstancesUpdated.DoEveryTime(JsInstancesUpdated);

            WindowOffsetX = new GUIAlignmentInput(10f, eGUIAlignmentMode.Pixel, true);
            WindowOffsetY = new GUIAlignmentInput(10f, eGUIAlignmentMode.Pixel, true);

            StyleName = "debugger_source_view";

            LayoutID id = LayoutManager.RetrieveLayoutID("Debugger_SourceView");
            AddLayout(LayoutManager.RetrieveLayout(id), null);

            m_tabControl = FindGadget<TabControl>("tab_control");
            m_tabControl.TabItemStyle = "code_tab_item";
            m_tabControl.TabContainer.StyleName = "code_tab_container";
            m_tabControl.FocusStroke.StyleName = "code_tab_stroke_frame";
            // Tabs exist only through DebuggerViewSource, so any tabs coming from the layout are
            // removed.
            m_tabControl.CloseAllTabs();

            Button add_tab = FindGadget<Button>("add_tab");
            // The add-tab button is disabled because this view never creates tabs on user request.
            if (add_tab != null)
                add_tab.Deactivated = true;

            m_none = FindGadget<Label>("label_none");

            LayoutCreated();

            // view the current script location, if there is one
            ScriptLocation loc = DebuggerManager.GetScriptLocation();
            // A null location means the target is not stopped anywhere, so no tab is opened.
            if (loc != null)
            {
                DebuggerViewSource(loc);
            }
        }

        public void Reset()
        {
        }

        /// <summary>
        /// If the debugger isn't connected allow editing. Purposefully using != Active logic to also allow
        /// if GMRT goes to sleep/picks up a long task without killing the connection
        /// </summary>
        void DebuggerConnectionChanged(eConnectionState _connection)
        {
            if (_connection != eConnectionState.Connected)
            {
                RemoveDebugLine();
                MakeDocumentsWritable();
            }
            else
            {
                MakeDocumentsReadonly();
            }
        }

        void MakeDocumentsWritable()
        {
            // Already writable: skip the loop over the documents.
            if (!m_areReadonly)
            {
                return;
            }
            m_areReadonly = false;
            foreach (cSourceView view in m_views.Values)
            {
                view.TabItem.GetDocument().ReadOnly = false;
            }
        }

        void MakeDocumentsReadonly()
        {
            if(m_areReadonly)
            {
                return;
            }
            m_areReadonly = true;
            foreach (cSourceView view in m_views.Values)
            {
                view.TabItem.GetDocument().ReadOnly = true;
            }
        }

        private void TickCodeTooltip()
        {
            // Resolves the CSS offsets to pixels. The popup is then placed right of and below the
            // cursor by these amounts, or at the cursor when an offset is unset.
            float left = WindowOffsetX == null ? 0f : GUILayout.CalculateValue(WindowOffsetX, 0f, 0f, 1f);
            float top = WindowOffsetY == null ? 0f : GUILayout.CalculateValue(WindowOffsetY, 0f, 0f, 1f);

            float mouseX = SolbeTec.IDE.WindowManager.MouseX + left;
            float mouseY = SolbeTec.IDE.WindowManager.MouseY + top;

            // Three cases follow: no value with an open popup hides it, a value with a closed
            // popup opens it, and otherwise an open popup just follows the mouse.
            if (m_variableValue == null && m_windowActive)
            {
                m_window.DeactivatePopup();
                m_windowActive = false;
                return;
            }
            else if (m_variableValue != null && !m_windowActive)
            {
                // The first show returns early, so the position and size limits are only applied
                // from the next tick on.
                m_window.ActivateAt(new point(mouseX, mouseY), null, false, false, WindowManager.MouseOverDesktopID, false);
                this.EarlyUpdateGadget(m_window);
                m_windowActive = true;
                return;
            }

            if (m_windowActive)
            {
                m_window.Left = new GUIAlignmentInput(mouseX, eGUIAlignmentMode.Pixel, false);
                m_window.Top = new GUIAlignmentInput(mouseY, eGUIAlignmentMode.Pixel, false);

                // Keeps the popup inside the window with a DPI-scaled 50-unit margin, floored at
                // 50. Example: width 1920, mouse plus offset at 210 and a conversion of 1 gives
                // 1920 - 210 - 50 = 1660.
                float maxWidth = Math.Max(SolbeTec.IDE.WindowManager.Width - mouseX - 50.0f * GUILayout.DPIPixelToScreenConversion, 50.0f);
                float maxHeight = Math.Max(SolbeTec.IDE.WindowManager.Height - mouseY - 50.0f * GUILayout.DPIPixelToScreenConversion, 50.0f);

                m_tipStack.MaxWidth = new GUIAlignmentInput(maxWidth, eGUIAlignmentMode.Pixel, false);
                m_tipStack.MaxHeight = new GUIAlignmentInput(maxHeight, eGUIAlignmentMode.Pixel, false);
            }
        }

        /// <summary>
        /// Clears the marker and forgets the document, so later calls do nothing until a new debug
        /// line is set.
        /// </summary>
        private void RemoveDebugLine()
        {
            if (m_currentDebugView != null)
            {
                m_currentDebugView.RemoveDebugLine();
                m_currentDebugView = null;
            }
        }

        private void JsInstancesUpdated()
        {
            // New instance data may change values, so the cached expression is dropped and the
            // next hover looks it up again.
            m_expressionUnderCursor = null;
        }

        /// <summary>
        /// Maps the mouse position to a column and row, reads the variable name there, asks
        /// DebuggerManager for its value and formats it for the popup. Every path ends in
        /// TickCodeTooltip so the popup state follows m_variableValue.
        /// </summary>
        private void MouseOverCodeEditor(TextEditorPanel _panel, float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Mouse over events can fire very often, so sampling for a hover value is limited
            // to once every TICK_HOVER_MS milliseconds.
            TimeSpan diff = DateTime.Now - m_hoverTick;
            if (diff.TotalMilliseconds < TICK_HOVER_MS)
            {
                TickCodeTooltip();
                return;
            }

            // The value is cleared up front, so every early return hides the popup unless it is
            // restored below.
            string previousValue = m_variableValue;
            m_variableValue = null;

            float x, y;
            // Mouse coordinates are made local to the panel before they are clipped to a text
            // column and row.
            _panel.Layout.ConvertRelativePositionToGadgetOrigin((int)_mousex, (int)_mousey, out x, out y);

            int c, r;
            _panel.ClipPosToCursorPos((int)x, (int)y, out c, out r);

            // bail out on invalid position
            if (c < 0 || r < 0 || r < _panel.TopLine || r >= _panel.DocumentView.GetDocument().GetLineCount())
            {
                // Rows above the visible top line or past the end of the document count as nothing
                // under the cursor.
                TickCodeTooltip();
                m_expressionUnderCursor = null;
                return;
            }

            string variableName = _panel.GetVariableNameAtPosition(r, c, true);
            if (string.IsNullOrEmpty(variableName))
            {
                TickCodeTooltip();
                m_expressionUnderCursor = null;
                return;
            }

            // Same expression as the one already shown, so the popup keeps its value and the
            // throttle tick is left as it is. Clearing m_expressionUnderCursor (new instances, new source, empty
            // hover) forces a fresh lookup.
            if (variableName == m_expressionUnderCursor)
            {
                // Restores the value saved above, so the popup stays open without a new lookup and
                // without touching the throttle tick.
                m_variableValue = previousValue;
                TickCodeTooltip();
                return;
            }

            VarModel var = DebuggerManager.FindVariable(variableName);
            // The name could not be resolved; the cache is cleared so the next hover retries.
            if (var == null)
            {
                TickCodeTooltip();
                m_expressionUnderCursor = null;
                return;
            }
            
            m_expressionUnderCursor = variableName;

            string varvName = variableName;
            string varvValue = var.DisplayValue();
            // For objects, up to 15 members are shown as "name: value", one per line, with "..."
            // on an extra line when there are more. With 20 members you get 15 lines plus "...". A
            // null member list keeps DisplayValue.
            if (var.VarType == eVariableKind.Object)
            {
                List<VarModel> kids = var.GetObjectVars();
                if (kids != null)
                {
                    StringBuilder sb = new StringBuilder();

                    for (int index = 0, maxIndex = Math.Min(kids.Count, kMaxTooltipStructMembers); index < maxIndex; index++)
                    {
                        VarModel kVar = kids[index];
                        string k_varName = kVar.DisplayName;
                        string k_varValue = kVar.DisplayValue();

                        // A newline goes before every entry except the first, so the text has no
                        // trailing newline.
                        if (index > 0)
                            sb.AppendLine();
                        sb.AppendFormat("{0}: {1}", k_varName, k_varValue);
                    }
                    if(kids.Count > kMaxTooltipStructMembers)
                    {
                        sb.AppendLine();
                        sb.Append("...");
                    }

                    varvValue = sb.ToString();
                }
            }
            // An Invalid variable always shows the localized message, replacing any value built
            // above.
            if (var.VarType == eVariableKind.Invalid)
            {
                varvValue = Language.GetString("Debugger_UnableToEvaluate");
            }

            if (varvValue == null)
            {
                TickCodeTooltip();
                return;
            }

            // Example: a 1500-character value becomes its first 1000 characters followed by a
            // newline and "...".
            if (varvValue.Length > kMaxTooltipLength)
            { 
                varvValue = varvValue.Substring(0, kMaxTooltipLength) + "\n...";
            }

            // Removes carriage returns so CRLF line endings become single newlines in the label.
            varvValue = varvValue.Replace("\r", "");

            m_variableValue = varvValue;
            m_varNameLabel.Caption = varvName;
            m_varValueLabel.Caption = m_variableValue;

            m_hoverTick = DateTime.Now;

            TickCodeTooltip();
        }

        /// <summary>
        /// Either re-activates the existing tab for the location or creates a new read-only-aware
        /// tab. In both cases, when a line is given, it moves the debug marker and focus there.
        /// </summary>
        private void DebuggerViewSource(ScriptLocation _scriptLocation)
        {
            // A new location can change what the names under the cursor refer to, so the next
            // hover must look them up again.
            m_expressionUnderCursor = null;
            ResourceBase resource = _scriptLocation.Resource;
            ResourceBase subresource = _scriptLocation.Subresource;
            int line = _scriptLocation.Line;

            if (resource == null)
            {
                Log.WriteLine(eLog.Default, "Debugger View Source :: No controller passed to method");
                return;
            }

            ResourceBase check_uid = subresource ?? resource;
            cSourceView view;
            if (m_views.TryGetValue(check_uid, out view))
            {
                view.TabItem.ActivateTab();

                DocumentView doc = view.TabItem.GetDocument();

                // A line of -1 only brings the tab to front, without a marker or cursor move.
                if (line > -1 && doc != null)
                {
                    if (m_currentDebugView != null)
                    {
                        m_currentDebugView.RemoveDebugLine();
                    }

                    m_currentDebugView = doc;
                    doc.DebugLine = line;
                    // The tab is already laid out here, so the cursor moves at once; the new-tab
                    // path defers this step.
                    doc.SetCursorToPosition(0, line);
                    DebuggerModule.Ide.WindowManager.SetFocus(view.TabItem.TabPanel);
                }
            }
            else
            {
                string path = DebuggerHelpers.GetResourceFilename(resource, subresource);
                // No file path for the resource: no tab is created.
                if (string.IsNullOrEmpty(path))
                {
                    YYDebug.BreakDebugger();
                    return;
                }

                TextDocumentTabItem tab;
                // Exact type match, so subclasses of GMExtension take the plain path. For
                // extensions, the function name plus ".gml" is appended to the path and the tab
                // gets its text from GetExtensionFunction.
                if (resource.GetType() == typeof(GMExtension))
                {
                    GMExtensionFunction func = subresource as GMExtensionFunction;
                    path = path + func.name + ".gml";
                    string extfunc = DebuggerHelpers.GetExtensionFunction(func);
                    tab = m_tabControl.AddTextDocumentTab(resource, subresource, path, extfunc, TextEditorManager.DefaultEditorSettings, false);
                }
                else
                {
                    tab = m_tabControl.AddTextDocumentTab(resource, subresource, path, TextEditorManager.DefaultEditorSettings, false);
                }

                tab.EnableTabTransfer(false);

                TextEditorPanel panel = tab.TabPanel as TextEditorPanel;
                if (panel != null)
                {
                    // The handlers capture this panel, so each tab's hover events are resolved
                    // against its own editor.
                    panel.OnMouseOver.DoEveryTime((float _x, float _y, eMouseButtons _b) =>
                    {
                        MouseOverCodeEditor(panel, _x, _y, _b);
                    });
                    // Leaving the editor clears both the value and the cache and hides the popup
                    // immediately, bypassing the throttle.
                    panel.OnLeave.DoEveryTime((float a, float b, eMouseButtons c) =>
                    {
                        m_variableValue = null;
                        m_expressionUnderCursor = null;
                        TickCodeTooltip();
                    });

                    panel.DebuggerView = true;
                }

                DocumentView docView = tab.GetDocument();
                if (line > -1 && docView != null)
                {
                    if (m_currentDebugView != null)
                    {
                        m_currentDebugView.RemoveDebugLine();
                    }

                    m_currentDebugView = docView;
                    docView.DebugLine = line;
                    DebuggerModule.Ide.WindowManager.SetFocus(tab.TabPanel);
                    // jump to the line once the next layout pass is done
                    SolbeTec.GUI.WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        docView.SetCursorToPosition(0, line);
                    });
                }

                // Created before the closures below so that checkModified can set Modified on the
                // same object that is stored in m_views.
                cSourceView v = new cSourceView();
                DocumentRef doc = tab.Document;
                if (doc != null)
                {
                    // Warns only while the document is read-only and its file changed after the
                    // debug session started. It flags the view and returns true in that case.
                    Func<bool> checkModified = () =>
                    {
                        if (tab.GetDocument().ReadOnly)
                        {
                            if (doc.LastModified != null)
                            {
                                if (doc.LastModified > IDE.DebugSessionStarted)
                                {
                                    v.Modified = true;
                                    SolbeTec.GUI.Gadgets.MessageDialog.ShowWarning("Debugger_SourceModified", "Debugger_SourceModified_Msg",
                                        new string[] { RalvoVel.PrettyPrintLongPath(MacroExpansion.Expand(path)) });
                                    return true;
                                }
                            }
                        }

                        return false;
                    };

                    // Checked once straight away, so a file already changed before the tab opened
                    // warns at once.
                    checkModified();
                    // Declared as null first so the lambda can refer to itself when it
                    // unsubscribes. It unsubscribes once debugging has stopped or once a change
                    // has been reported.
                    DocumentRef.DocumentUpdatedDelegate documentUpdated = null;
                    documentUpdated = (string _contents) =>
                    {
                        if (!IDE.Debugging || checkModified())
                        {
                            doc.DocumentUpdated.Remove(documentUpdated);
                        }
                    };
                    doc.DocumentUpdated.DoEveryTime(documentUpdated);
                    // Also unsubscribed when the tab is destroyed, so the document no longer calls
                    // into a closed tab.
                    tab.OnBeginDestroyed.DoEveryTime((a) =>
                    {
                        doc.DocumentUpdated.Remove(documentUpdated);
                    });
                }

                // The "none" label is hidden as soon as one source tab exists.
                m_none.RequestDisabled = true;

                v.TabItem = tab;

                m_views.Add(check_uid, v);

                // On close: hides the popup, drops the debug marker if this tab held it, removes
                // the map entry, and shows the "none" label again when no tabs remain.
                tab.OnBeginDestroyed.DoEveryTime((a) =>
                {
                    m_variableValue = null;
                    TickCodeTooltip();

                    if (line > -1 && docView != null)
                    {
                        if (docView == m_currentDebugView)
                        {
                            m_currentDebugView = null;
                        }
                        docView.RemoveDebugLine();
                    }

                    m_views.Remove(check_uid);
                    m_none.RequestDisabled = m_views.Count == 0 ? false : true;
                });
            }
        }

        /// <summary>
        /// Removes all five handlers registered in the constructor so DebuggerManager stops calling
        /// into a destroyed gadget, and destroys the popup, which lives outside this gadget's
        /// layout.
        /// </summary>
        public override void Destroy()
        {
            DebuggerManager.OnContinue.Remove(RemoveDebugLine);
            DebuggerManager.OnRestartGame.Remove(RemoveDebugLine);
            DebuggerManager.OnViewSource.Remove(DebuggerViewSource);
            DebuggerManager.OnConnectionChanged.Remove(DebuggerConnectionChanged);
            DebuggerManager.OnJsInstancesUpdated.Remove(JsInstancesUpdated);

            if (m_window != null)
                m_window.Destroy();

            base.Destroy();
        }

        public void Load(XmlElement _node)
        {
            // Load, AddLayout and Save all delegate to the generic LayoutManager helpers for this
            // type.
            LayoutManager.BasicLoad<Debugger_SourceView>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<Debugger_SourceView>(this, _node, _instance);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
    }
}
