/*
 * Shows the debugger's call stack as a one-column table of labels. The constructor subscribes to
 * DebuggerManager.OnCallstackUpdated, builds the layout, and the layout callback finds the "table"
 * gadget and fills it from DebuggerManager.GetCallstack(). Each update clears the table and
 * rebuilds every row from the given list. Double-clicking a row passes that row's frame to
 * DebuggerManager.OnStackFrameSelected. Destroy removes the subscription.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.Debugger.Gadgets
{
    internal class Debugger_CallStackView : GUIBase, IGadget, IDebugView
    {
        public Debugger_CallStackView()
        {
            DebuggerManager.OnCallstackUpdated += UpdateCallStack;

            OnLayoutCreated += Callback_LayoutCreated;
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID(nameof(Debugger_CallStackView))));
            LayoutCreated();
        }

        public void Reset()
        {
            // A null list takes the empty branch of UpdateCallStack, so the table is cleared and
            // shows only the "empty" placeholder row.
            UpdateCallStack(null);
        }

        private TableGadget m_table;

        #region LayoutCreated

        private void Callback_LayoutCreated()
        {
            m_table = FindGadget<TableGadget>("table");
            if (m_table == null)
            {
                YYDebug.MissingLayout(GetType().Name, "Callback_LayoutCreated");
                return;
            }

            m_table.SetHeadings(new[] { "Debugger_CallStack_Name" });

            UpdateCallStack(DebuggerManager.GetCallstack());
        }

        #endregion

        private void UpdateCallStack(List<StackFrame> _callstack)
        {
            // Each update starts from an empty table, and removeGadgets also discards the labels
            // of the previous rows, so repeated updates never pile up old rows.
            m_table.RemoveAllItems(removeGadgets: true);

            if (_callstack == null || (_callstack.Count == 0))
            {
                Label label = new Label { LocalisationCaption = "Debugger_CallStack_Empty" };
                m_table.AddRow(new[] { label }, ignoreOnSelection: true);
                return;
            }

            // This counts frames with no Resource. If every frame lacks one, for example 3 frames
            // and 3 ignored, the placeholder is shown instead. If at least one frame has a
            // Resource, all frames are still listed, including those without one.
            int ignored_stackframes = 0;
            for (int i = 0; i < _callstack.Count;i++)
            {
                var stackframe = _callstack[i];
                if (stackframe.ScriptPos.Resource == null)
                {
                    ignored_stackframes++;
                }
            }
            if (_callstack.Count == ignored_stackframes)
            {
                Label label = new Label { LocalisationCaption = "Debugger_CallStack_Empty" };
                m_table.AddRow(new[] { label }, ignoreOnSelection: true);
                return;
            }

            for (int i = 0; i < _callstack.Count; i++)
            {
                var stackframe = _callstack[i];

                // shortname:: function::line 

                string displayname;
                if (stackframe.ScriptPos.Resource == null)
                {
                    displayname = stackframe.ScriptPos.DisplayName;
                }
                else
                {
                    if (String.IsNullOrEmpty(stackframe.ScriptPos.DisplayName))
                    {
                        displayname = stackframe.ScriptPos.Resource.name;
                    }
                    else
                    {
                        displayname = stackframe.ScriptPos.Resource.name + "::" + stackframe.ScriptPos.DisplayName;
                    }
                }

                if (stackframe.ScriptPos.Subresource is GMEvent)
                {
                    displayname += String.Format(" : {0}", ((GMEvent)stackframe.ScriptPos.Subresource).GetLocalisedShortName());
                }
                // ScriptPos.Line is zero-based here, so 1 is added for display.
                displayname += " : Line " + (stackframe.ScriptPos.Line + 1);


                Label label = new Label()
                {
                    Caption = displayname
                };

                var item = m_table.AddRow(new[] { label }, ignoreOnSelection: true);
                item.ToolTipLocalisationCaption = "Debugger_StackFrame_Tooltip";
                // stackframe is declared inside the loop body, so each lambda captures its own
                // row's frame rather than the last one. The null check skips raising when nothing
                // is subscribed.
                item.OnMouseLeftDoubleClick += (a, b, c) =>
                {
                    if (DebuggerManager.OnStackFrameSelected != null)
                        DebuggerManager.OnStackFrameSelected.Throw(stackframe);
                };
            }
        }

        public override void Destroy()
        {
            // Unsubscribing here stops the static DebuggerManager event from keeping this view
            // alive and calling UpdateCallStack after it is destroyed.
            DebuggerManager.OnCallstackUpdated -= UpdateCallStack;

            base.Destroy();
        }

        /// <summary>
        /// Load, AddLayout and Save all delegate layout persistence to LayoutManager's generic
        /// helpers, typed to this view.
        /// </summary>
        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<Debugger_CallStackView>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance = null)
        {
            LayoutManager.BasicAddLayout<Debugger_CallStackView>(this, _node, _instance);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
    }
}
