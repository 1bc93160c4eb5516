/*
 * Shows the debugged game's source code in read-only editor tabs, marks the line where execution
 * is paused, and shows a popup with the value of the variable under the mouse. DebuggerManager
 * events drive the view. View-source requests open a tab, or reuse one, keyed in m_views. Continue
 * and restart clear the paused-line marker, and connection changes switch the documents between
 * read-only and writable. Mouse-over events on each tab's editor panel call MouseOverCodeEditor,
 * which resolves the hovered expression through DebuggerManager.FindVariable and stores the text
 * in m_variableValue. TickCodeTooltip then hides, shows or moves the popup depending on
 * m_variableValue and m_windowActive.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Maths;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Networking;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.CorePlugins.TextEditor;
using SolbeTec.Plugins.CorePlugins.TextEditor.TextEditor;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using FendaRen;




namespace SolbeTec.Plugins.CorePlugins.Debugger.Gadgets
{
    public class Debugger_SourceView : GUIBase, IGadget, IDebugView
    {
        /// <summary>
        /// Minimum time in milliseconds between variable lookups while hovering; inside this window
        /// MouseOverCodeEditor only refreshes the popup position.
        /// </summary>
        private const int TICK_HOVER_MS = 100;

        /// <summary>
        /// Open tabs keyed by subresource when there is one, otherwise by resource, so each script
        /// gets at most one tab; the tab's destroy handler removes its entry.
        /// </summary>
        private IDictionary<ResourceBase, cSourceView> m_views = new Dictionary<ResourceBase, cSourceView>();
        private TabControl m_tabControl;
        private Label m_none;

        /// <summary>
        /// Document currently showing the paused-line marker; only one is kept, so the old marker
        /// is removed before a new one is set.
        /// </summary>
        private DocumentView m_currentDebugView = null;

        /// <summary>
        /// Text for the popup; null makes the next TickCodeTooltip call hide it.
        /// </summary>
        private string m_variableValue = null;
        /// <summary>
        /// Last expression that was resolved; hovering the same expression again reuses the
        /// previous value without a new lookup.
        /// </summary>
        private string m_expressionUnderCursor = null;
        private PopupWindow m_window = new PopupWindow();

        private StackPanel m_tipStack = null;
        private Label m_varNameLabel = null;
        private Label m_varValueLabel = null;

        /// <summary>
        /// Tracks whether the popup is shown; together with m_variableValue it picks hide, show or
        /// reposition in TickCodeTooltip.
        /// </summary>
        private bool m_windowActive = false;

        /// <summary>
        /// Set only after a value has been displayed, so throttling starts once a popup has
        /// content.
        /// </summary>
        private DateTime m_hoverTick = DateTime.Now;

        [global::SolbeTec.GUI.Styles.CSS("window_offset_x", "", global::SolbeTec.GUI.Styles.eCSSMode.UseStyle)]
        public GUIAlignmentInput WindowOffsetX { get; set; }
        [global::SolbeTec.GUI.Styles.CSS("window_offset_y", "", global::SolbeTec.GUI.Styles.eCSSMode.UseStyle)]
        public GUIAlignmentInput WindowOffsetY { get; set; }

        /// <summary>
        /// Builds the popup from its own layout, subscribes to DebuggerManager events, builds the
        /// empty tab control, and opens the current script location straight away if the debugger
        /// already has one.
        /// </summary>
        public Debugger_SourceView()
        {
            WindowOffsetX = new GUIAlignmentInput(10.0f, eGUIAlignmentMode.Pixel);
            WindowOffsetY = new GUIAlignmentInput(10.0f, eGUIAlignmentMode.Pixel);

            StyleName = "debugger_source_view";

            m_window.StyleName = "debugger_source_popup";
            m_window.AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_SourceView_Popup")), null);
            m_window.LayoutCreated();

            StackPanel tipStack = m_window.FindGadget<StackPanel>("panel");
            m_tipStack = tipStack;
            tipStack.OnRender += tipStack.RenderContent;

            m_varNameLabel = m_window.FindGadget<Label>("var_name");
            m_varValueLabel = m_window.FindGadget<Label>("var_value");

            // Each subscription here is removed in Destroy.
            DebuggerManager.OnContinue += RemoveDebugLine;
            DebuggerManager.OnRestartGame += RemoveDebugLine;
            DebuggerManager.OnViewSource += DebuggerViewSource;
            DebuggerManager.OnConnectionChanged += DebuggerConnectionChanged;
            DebuggerManager.OnJsInstancesUpdated += JsInstancesUpdated;

            var layout = LayoutManager.RetrieveLayoutID("Debugger_SourceView");
            AddLayout(LayoutManager.RetrieveLayout(layout), null);

            m_tabControl = FindGadget<TabControl>("tab_control");
            m_tabControl.TabItemStyle = "code_tab_item";
            m_tabControl.TabContainer.StyleName = "code_tab_container";
            m_tabControl.FocusStroke.StyleName = "code_tab_stroke_frame";
            // Starts with no tabs; tabs are added only by DebuggerViewSource.
            m_tabControl.CloseAllTabs();

            Button addTabButton = FindGadget<Button>("add_tab");
            if (addTabButton != null)
            {
                // Users cannot add tabs by hand.
                addTabButton.Deactivated = true;
            }

            m_none = FindGadget<Label>("label_none");

            LayoutCreated();

            ScriptLocation script_location = DebuggerManager.GetScriptLocation();
            if (script_location != null)
            {
                DebuggerViewSource(script_location);
            }
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Any state other than Connected clears the marker and allows editing; Connected makes
        /// every open document read-only.
        /// </summary>
        void DebuggerConnectionChanged(eConnectionState _connection)
        {
            if (_connection != eConnectionState.Connected)
            {
                RemoveDebugLine();
                MakeDocumentsWritable();
                return;
            }

            MakeDocumentsReadonly();
        }

        /// <summary>
        /// Starts true to match new tabs, which are created with editable set to false, so a first
        /// MakeDocumentsReadonly call returns at once.
        /// </summary>
        private bool m_areReadonly = true;

        /// <summary>
        /// The flag turns repeated calls into no-ops; the change applies only to tabs open at the
        /// time of the call.
        /// </summary>
        private void MakeDocumentsWritable()
        {
            if (m_areReadonly == false)
            {
                return;
            }

            m_areReadonly = false;

            foreach (cSourceView view in m_views.Values)
            {
                DocumentView documentView = view.TabItem.GetDocument();
                documentView.ReadOnly = false;
            }
        }

        private void MakeDocumentsReadonly()
        {
            if (m_areReadonly == true)
            {
                return;
            }

            m_areReadonly = true;

            foreach (cSourceView view in m_views.Values)
            {
                DocumentView documentView = view.TabItem.GetDocument();
                documentView.ReadOnly = true;
            }
        }

        /// <summary>
        /// Offsets from style are added to the mouse position. The maximum size keeps the popup
        /// inside the window with a 50 pixel margin scaled for DPI, and it never goes below 50.
        /// Example: with width 1920, pt_x 1900 and a conversion of 1, 1920 - 1900 - 50 = -30, so
        /// the maximum width becomes 50.
        /// </summary>
        private void TickCodeTooltip()
        {
            // A null offset counts as 0.
            float offset_x = WindowOffsetX == null ? 0 : GUILayout.CalculateValue(WindowOffsetX, 0, 0, 1);
            float offset_y = WindowOffsetY == null ? 0 : GUILayout.CalculateValue(WindowOffsetY, 0, 0, 1);

            float pt_x = WindowManager.MouseX + offset_x;
            float pt_y = WindowManager.MouseY + offset_y;

            if (m_variableValue == null && m_windowActive)
            {
                m_window.DeactivatePopup();
                m_windowActive = false;
            }
            else if (m_variableValue != null && m_windowActive == false)
            {
                m_window.ActivateAt(new point(pt_x, pt_y), null, false, false, WindowManager.MouseOverDesktopID, false);
                EarlyUpdateGadget(m_window, true);

                m_windowActive = true;
            }
            else if (m_windowActive)
            {
                m_window.Left = new GUIAlignmentInput(pt_x, eGUIAlignmentMode.Pixel);
                m_window.Top = new GUIAlignmentInput(pt_y, eGUIAlignmentMode.Pixel);

                float max_width = Math.Max((WindowManager.Width - pt_x) - (50.0f * GUILayout.DPIPixelToScreenConversion), 50.0f);
                float max_height = Math.Max((WindowManager.Height - pt_y) - (50.0f * GUILayout.DPIPixelToScreenConversion), 50.0f);

                m_tipStack.MaxWidth = new GUIAlignmentInput(max_width, eGUIAlignmentMode.Pixel);
                m_tipStack.MaxHeight = new GUIAlignmentInput(max_height, eGUIAlignmentMode.Pixel);
            }
        }

        /// <summary>
        /// Does nothing when no marker is shown.
        /// </summary>
        private void RemoveDebugLine()
        {
            if (m_currentDebugView != null)
            {
                m_currentDebugView.RemoveDebugLine();
                m_currentDebugView = null;
            }
        }

        /// <summary>
        /// Forgets the cached expression so the next hover queries fresh values after instance data
        /// changes.
        /// </summary>
        private void JsInstancesUpdated()
        {
            m_expressionUnderCursor = null;
        }

        /// <summary>
        /// Limits on the popup text: at most 1000 characters and at most 15 object members listed.
        /// </summary>
        private const int kMaxTooltipLength = 1000;
        private const int kMaxTooltipStructMembers = 15;

        /// <summary>
        /// Within TICK_HOVER_MS of the last display, only the popup is moved. Otherwise the mouse
        /// point is turned into a text position, the expression there is read, and its value is
        /// either reused or looked up and formatted. Every early return leaves m_variableValue
        /// null, except the same-expression case, so the popup hides.
        /// </summary>
        private void MouseOverCodeEditor(TextEditorPanel _panel, float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((DateTime.Now - m_hoverTick).TotalMilliseconds < TICK_HOVER_MS)
            {
                TickCodeTooltip();
                return;
            }

            string previousValue = m_variableValue;
            // Cleared first so any early return below hides the popup.
            m_variableValue = null;

            _panel.Layout.ConvertRelativePositionToGadgetOrigin((int)_mousex, (int)_mousey, out _mousex, out _mousey);

            int px, py;
            _panel.ClipPosToCursorPos((int)_mousex, (int)_mousey, out px, out py, null);

            // Treated as off-text: a negative position, a line above the first visible line, or a
            // line past the end of the document.
            if (px < 0 || py < 0 || py < _panel.TopLine || 
                py >= _panel.DocumentView.GetDocument().GetLineCount())
            {
                TickCodeTooltip();
                m_expressionUnderCursor = null;
                return;
            }

            string expression = _panel.GetVariableNameAtPosition(py, px, true);

            if (string.IsNullOrEmpty(expression))
            {
                TickCodeTooltip();
                m_expressionUnderCursor = null;
                return;
            }


            // Same expression as before: restores the value cleared above instead of looking it up
            // again.
            if (expression == m_expressionUnderCursor)
            {
                m_variableValue = previousValue;
                TickCodeTooltip();
                return;
            }

            VarModel var = DebuggerManager.FindVariable(expression);
            if (var == null)
            {
                TickCodeTooltip();
                m_expressionUnderCursor = null;
                return;
            }

            m_expressionUnderCursor = expression;

            // For objects, the display becomes one "name: value" line per member. Example: an
            // object with 20 members shows 15 lines followed by "...".
            string display = var.DisplayValue(VarModel.eViewType.VIEW_AS_REAL);
            if (var.VarType == eVariableKind.Object)
            {
                List<VarModel> obj_vars = var.GetObjectVars();
                if (obj_vars != null)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();

                    for (int i = 0, count = Math.Min(obj_vars.Count, kMaxTooltipStructMembers); i < count; ++i)
                    {
                        VarModel obj_var = obj_vars[i];
                        string name = obj_var.DisplayName;
                        string value = obj_var.DisplayValue(VarModel.eViewType.VIEW_AS_REAL);
                        if (i > 0)
                        {
                            sb.AppendLine();
                        }
                        sb.AppendFormat("{0}: {1}", name, value);
                    }

                    if (obj_vars.Count > kMaxTooltipStructMembers)
                    {
                        sb.AppendLine();
                        sb.Append("...");
                    }

                    display = sb.ToString();
                }
            }

            // Undefined replaces any display with the localized "unable to evaluate" text.
            if (var.VarType == eVariableKind.Undefined)
            {
                display = Language.GetString("Debugger_UnableToEvaluate");
            }

            // The popup hides, but m_expressionUnderCursor is already set, so hovering the same
            // expression restores this null value.
            if (display == null)
            {
                TickCodeTooltip();
                return;
            }

            // Example: a 1500-character value keeps its first 1000 characters, followed by a
            // newline and "...".
            if (display.Length > kMaxTooltipLength)
            {
                display = display.Substring(0, kMaxTooltipLength) + "\n" + "...";
            }

            // Removes carriage returns so CRLF text leaves only LF line breaks in the label.
            display = display.Replace("\r", "");

            m_variableValue = display;

            m_varNameLabel.Caption = expression;
            m_varValueLabel.Caption = m_variableValue;

            m_hoverTick = DateTime.Now;
            TickCodeTooltip();
        }

        /// <summary>
        /// Reuses an existing tab by activating it, moving the marker, placing the cursor and
        /// focusing it. Otherwise it creates a read-only debugger tab, wires the hover handlers,
        /// sets the marker, watches the document for edits, and registers cleanup. A line of -1
        /// means there is nothing to mark.
        /// </summary>
        void DebuggerViewSource(ScriptLocation _scriptLocation)
        { 
            m_expressionUnderCursor = null;

            ResourceBase resource = _scriptLocation.Resource;
            ResourceBase subResource = _scriptLocation.Subresource;
            int line = _scriptLocation.Line;

            if (resource == null)
            {
                Log.WriteLine(eLog.Default, "Debugger View Source :: No controller passed to method");
                return;
            }

            // The subresource takes precedence as the dictionary key.
            ResourceBase guid = subResource != null ? subResource : resource;

            cSourceView view;
            if (m_views.TryGetValue(guid, out view))
            {
                view.TabItem.ActivateTab();
                DocumentView documentView = view.TabItem.GetDocument();

                if (line > -1 && documentView != null)
                {
                    {
                        if (m_currentDebugView != null)
                        {
                            m_currentDebugView.RemoveDebugLine();
                        }
                        m_currentDebugView = documentView;
                        documentView.DebugLine = line;
                        documentView.SetCursorToPosition(0, line);
                    }

                    DebuggerModule.Ide.WindowManager.SetFocus(view.TabItem.TabPanel, true, false, false);
                }

                return;
            }

            // With no file path, it breaks into the debugger and opens nothing.
            string path = DebuggerHelpers.GetResourceFilename(resource, subResource);
            if ( string.IsNullOrEmpty(path) == true )
            {
                YYDebug.BreakDebugger(null, "DebuggerViewSource");
                return;
            }

            TextDocumentTabItem tab;
            // Extension functions get their code from DebuggerHelpers, and the function name plus
            // ".gml" is appended to the path; other resources are loaded from the path.
            if (resource.GetType() == typeof(GMExtension))
            {
                GMExtensionFunction func = subResource as GMExtensionFunction;
                path = path + func.name + ".gml";
                string code = DebuggerHelpers.GetExtensionFunction(func);
                tab = m_tabControl.AddTextDocumentTab(resource, subResource, path, code, TextEditorManager.DefaultEditorSettings, editable: false, debuggerView: true);
            }
            else
            {
                tab = m_tabControl.AddTextDocumentTab(resource, subResource, path, TextEditorManager.DefaultEditorSettings, editable: false, debuggerView: true);
            }

            // The tab cannot be moved to another tab control.
            tab.EnableTabTransfer(false);

            TextEditorPanel panel = tab.TabPanel as TextEditorPanel;
            if (panel != null)
            {
                panel.OnMouseOver += (float _x, float _y, eMouseButtons _b) =>
                {
                    MouseOverCodeEditor(panel, _x, _y, _b);
                };

                // Clearing both fields hides the popup and forces a fresh lookup on the next
                // hover.
                panel.OnLeave += (float a, float b, eMouseButtons c) =>
                {
                    m_variableValue = null;
                    m_expressionUnderCursor = null;
                    TickCodeTooltip();
                };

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

                DebuggerModule.Ide.WindowManager.SetFocus(tab.TabPanel, true, false, false);

                // The cursor is placed after the next layout pass; the handler removes itself so
                // it runs once.
                WindowManager.OnPostLayout += () =>
                {
                    WindowManager.OnPostLayout.RemoveThis();
                    docView.SetCursorToPosition(0, line);
                };
            }

            cSourceView view_source = new cSourceView();
                        
            DocumentRef doc = tab.Document;
            if (doc != null)
            {
                // Returns true, marks the view Modified and shows a warning when the document is
                // read-only and was last changed after the debug session started; writable
                // documents are never flagged.
                Func<bool> checkModified = () =>
                {
                    if (tab.GetDocument().ReadOnly == false)
                    {
                        return false;
                    }

                    if (doc.LastModified.HasValue)
                    {
                        if (doc.LastModified.Value > IDE.DebugSessionStarted)
                        {
                            view_source.Modified = true;

                            MessageDialog.ShowWarning("Debugger_SourceModified",
                                                      "Debugger_SourceModified_Msg",
                                                      new string[] { RalvoVel.PrettyPrintLongPath(MacroExpansion.Expand(path), 3) });
                            return true;
                        }
                    }

                    return false;
                };

                // check now
                checkModified();

                // check for any changes
                DocumentRef.DocumentUpdatedDelegate docModified = (string a) =>
                {
                    if (IDE.Debugging == false || checkModified())
                    {
                        doc.DocumentUpdated.RemoveThis();
                    }
                };

                doc.DocumentUpdated += docModified;
                // Also unsubscribes when the tab is destroyed first.
                tab.OnBeginDestroyed += (GUIBase a) =>
                {
                    doc.DocumentUpdated -= docModified;
                };
            }

            // turn off the 'none' text when there are tabs
            m_none.RequestDisabled = true;

            view_source.TabItem = tab;
            // The TryGetValue branch above returns early for existing keys, so Add sees a new key
            // here.
            m_views.Add(guid, view_source);

            // Cleanup hides the popup, clears the marker if this document holds it, and removes
            // the entry. The "none" label is disabled while tabs remain and shows again when the
            // last tab closes.
            tab.OnBeginDestroyed += (GUIBase a) =>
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

                m_views.Remove(guid);
                m_none.RequestDisabled = m_views.Count > 0;
            };
        }
        
        /// <summary>
        /// Unsubscribes from all five events hooked in the constructor so DebuggerManager stops
        /// calling into this view, then destroys the popup.
        /// </summary>
        public override void Destroy()
        {
            DebuggerManager.OnContinue -= RemoveDebugLine;
            DebuggerManager.OnRestartGame -= RemoveDebugLine;
            DebuggerManager.OnViewSource -= DebuggerViewSource;
            DebuggerManager.OnConnectionChanged -= DebuggerConnectionChanged;
            DebuggerManager.OnJsInstancesUpdated -= JsInstancesUpdated;
            if (m_window != null)
            {
                m_window.Destroy();
            }

            base.Destroy();
        }

        /// <summary>
        /// Load, AddLayout and Save pass through to LayoutManager's basic helpers for this gadget
        /// type.
        /// </summary>
        public void Load(XmlElement _node)
        {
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
