/*
 * Shows the debugger's call stack as a one-column table with one row per stack frame, rebuilt
 * whenever the debugger manager reports a new call stack. The constructor subscribes to those
 * updates, builds the layout, and then fills the table from the manager's current stack once the
 * "table" gadget is found. Reset puts the table back to its empty placeholder. Double-clicking a
 * row passes that row's frame on to any listeners for stack-frame selection. Destroy removes the
 * update subscription.
 */
using System.Collections.Generic;
using System.Xml;
using SolbeTec.GMDebug;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;

using SolbeTec.Resources;
using SolbeTec.Plugins.CorePlugins.Debugger;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
	using Debugger = SolbeTec.GMDebug.Debugger;

	class Debugger_CallStackView : GUIBase, IGadget, IDebugView
	{
		private TableGadget m_table;

		public Debugger_CallStackView()
		{
			DebuggerManager.OnCallstackUpdated.DoEveryTime(UpdateCallStack);
			OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

			AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_CallStackView")), null);
			LayoutCreated();
		}

		public void Reset()
		{
			UpdateCallStack(null);
		}

		private void Callback_LayoutCreated()
		{
			m_table = FindGadget<TableGadget>("table");
			if (m_table == null)
			{
				YYDebug.MissingLayout("Debugger_CallStackView", "Callback_LayoutCreated");
				return;
			}

			m_table.SetHeadings(new[] {
				"Debugger_CallStack_Name"
			});

			UpdateCallStack(DebuggerManager.GetCallstack());
		}

		private void UpdateCallStack(List<Debugger.StackFrame> _callstack)
		{
			// Every update clears all existing rows first, so the table is rebuilt from scratch
			// rather than appended to.
			m_table.RemoveAllItems(true);

			if (_callstack == null || _callstack.Count == 0)
			{
				m_table.AddRow(new GUIBase[] { new Label { LocalisationCaption = "Debugger_CallStack_Empty" } });
				return;
			}

			// Counts the frames that have no resource. If all frames lack one, only the
			// placeholder row is shown. For example, 3 frames with no resource give a count of 3,
			// which equals Count, so the placeholder is shown.
			int count = 0;
			foreach (Debugger.StackFrame frame in _callstack)
			{
				if (frame.ScriptPos.Resource == null)
					count++;
			}

			if (_callstack.Count == count)
			{
				m_table.AddRow(new GUIBase[] { new Label { LocalisationCaption = "Debugger_CallStack_Empty" } });
				return;
			}

			foreach (Debugger.StackFrame frame in _callstack)
			{
				Label lbl = new Label();
				string caption;
				// With no resource, the caption is the display name alone. With an empty display
				// name, it is the resource name. Otherwise it is "resource::display name".
				if (frame.ScriptPos.Resource == null)
				{
					caption = frame.ScriptPos.DisplayName;
				}
				else if (string.IsNullOrEmpty(frame.ScriptPos.DisplayName))
				{
					caption = frame.ScriptPos.Resource.name;
				}
				else
				{
					caption = frame.ScriptPos.Resource.name + "::" + frame.ScriptPos.DisplayName;
				}

				var gmEvent = frame.ScriptPos.Subresource as GMEvent;
				if (gmEvent != null)
				{
					caption += string.Format(" : {0}", ResourcesHelper.GetLocalisedShortName(gmEvent));
				}

				caption += " : Line " + (frame.ScriptPos.Line + 1);
				lbl.Caption = caption;

				GUIBase row = m_table.AddRow(new GUIBase[] { lbl });
				row.ToolTipLocalisationCaption = "Debugger_StackFrame_Tooltip";

				// Each row's handler keeps its own frame, so double-clicking a row reports that
				// row's frame.
				Debugger.StackFrame capturedFrame = frame;
				row.OnMouseLeftDoubleClick.DoEveryTime((a, b, c) =>
				{
					// The event is raised only when something is listening.
					if (DebuggerManager.OnStackFrameSelected.HasListeners)
						DebuggerManager.OnStackFrameSelected.Throw(new object[] { capturedFrame });
				});
			}
		}

		public override void Destroy()
		{
			// Unsubscribes so the manager stops calling into this view once it is destroyed.
			DebuggerManager.OnCallstackUpdated.Remove(UpdateCallStack);

			base.Destroy();
		}

		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad<Debugger_CallStackView>(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout<Debugger_CallStackView>(this, _node, _instance);
		}

		public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			return LayoutManager.BasicSave((GUIBase)this, _parentNode, _parentDocument);
		}
	}
}
