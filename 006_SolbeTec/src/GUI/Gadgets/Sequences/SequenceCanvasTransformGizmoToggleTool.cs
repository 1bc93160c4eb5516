/*
 * Presents four transform gizmo choices (translate, scale, rotate, origin) as mutually exclusive
 * checkboxes in a tool settings popup, and keeps an optional toggle button's icon in step with the
 * current choice. The constructor records one entry per gizmo, and Setup later builds a checkbox
 * layout for each entry and wires its change handler. A ticked box, SetCurrentGizmo and
 * ToggleNextTool all update m_currentGizmo, tick only the matching checkbox and copy that entry's
 * icon onto the toggle button. OnGizmoChanged is raised by the checkbox handler and by
 * ToggleNextTool, but not by SetCurrentGizmo.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Core.Utils;
using Graphics;

namespace SolbeTec.GUI.Gadgets.Sequences {
	internal class SequenceCanvasTransformGizmoToggleTool : ToolWidget.ToolWidget.IToolSettings {
		/// <summary>
		/// Per-gizmo record whose widgets stay null until SetupEntry runs, which is why the
		/// selection loops check them for null.
		/// </summary>
		private class TransformGizmoEntry {
			public eTransformGizmo Type { get; set; }
			public CheckBox CheckboxWidget { get; set; }
			public string Name { get; set; }
			public Image ImageWidget { get; set; }
			public string ImagePath { get; set; }
			/// <summary>
			/// Set while this code changes checkboxes itself, so the OnValueChanged callbacks that
			/// result return without treating the change as a user pick.
			/// </summary>
			public bool IgnoreChange { get; set; }
		}
		public delegate void TransformGizmoToolChanged(eTransformGizmo _gizmo);
		public WeakEventStruct<TransformGizmoToolChanged> OnGizmoChanged = new WeakEventStruct<TransformGizmoToolChanged>();

		public string LayoutName => "SequenceEditor_TransformGizmoToggle";
		private const string GizmoLayoutName = "SequenceEditor_TransformGizmoToggleEntry";
		private GUIBase m_owner = null;

		public eTransformGizmo CurrentGizmo => m_currentGizmo;
		/// <summary>
		/// Defaults to Translate, but the constructor overwrites it with the caller's tool.
		/// </summary>
		private eTransformGizmo m_currentGizmo = eTransformGizmo.Translate;
		private List<TransformGizmoEntry> m_entries = new List<TransformGizmoEntry>();
		private Button m_toggleButton = null;


		public SequenceCanvasTransformGizmoToggleTool(GUIBase _owner, eTransformGizmo _currentTool) {
			this.m_owner = _owner;
			m_currentGizmo = _currentTool;
			// The order of these calls is the order of m_entries, and so the order in which Setup
			// adds the checkbox layouts to the panel.
			AddEntry(eTransformGizmo.Translate, "SequenceCanvas_ToggleGizmoTranslate", IconTTF.ToString("canvas_icon_font", "canvas_tool_move"));
			AddEntry(eTransformGizmo.Scale, "SequenceCanvas_ToggleGizmoScale", IconTTF.ToString("canvas_icon_font", "canvas_tool_scale"));
			AddEntry(eTransformGizmo.Rotate, "SequenceCanvas_ToggleGizmoRotate", IconTTF.ToString("canvas_icon_font", "canvas_tool_rotate"));
			AddEntry(eTransformGizmo.Origin, "SequenceCanvas_ToggleGizmoOrigin", IconTTF.ToString("canvas_icon_font", "canvas_tool_origin"));
		}

		private void AddEntry(eTransformGizmo _tool, string _name, string _icon) {
			TransformGizmoEntry entry = new TransformGizmoEntry();
			entry.Type = _tool;
			entry.ImagePath = _icon;
			entry.Name = _name;
			m_entries.Add(entry);
		}


		/// <summary>
		/// Must run after construction. With a null gadget it logs a missing layout and creates no
		/// checkboxes.
		/// </summary>
		public void Setup(GUIBase _gadget, global::SolbeTec.GUI.Gadgets.ToolWidget.ToolWidget.SettingsPopup _parent) {
			GUIBase gadget = _gadget;
			if (gadget == null) {
				YYDebug.MissingLayout(LayoutName, "Setup");
				return;
			}

			foreach (TransformGizmoEntry entry in m_entries) {
				SetupEntry(gadget, entry);
			}
		}

		private void SetupEntry(GUIBase _panel, TransformGizmoEntry _entry) {
			// Each entry needs a layout that yields exactly one gadget. Otherwise the entry keeps
			// null widgets and gets no checkbox.
			IList<IGadget> gList = Layout.LayoutManager.CreateLayout(GizmoLayoutName);
			if (gList == null || gList.Count != 1) {
				YYDebug.MissingLayout(GizmoLayoutName, "SetupEntry");
				return;
			}
			GUIBase gLayout = (GUIBase)gList[0];

			_entry.CheckboxWidget = gLayout.FindGadget<CheckBox>("gizmo_checkbox", true);
			_entry.ImageWidget = gLayout.FindGadget<Image>("gizmo_image", true);

			_entry.CheckboxWidget.LocalisedLabel = _entry.Name;
			_entry.CheckboxWidget.Checked = (m_currentGizmo == _entry.Type);
			_entry.CheckboxWidget.OnValueChanged.DoEveryTime((string _value) => {
				// Ignores re-entrant calls and unticking, so clicking an already ticked box off
				// neither picks another gizmo nor raises the event.
				if (_entry.IgnoreChange) return;
				if (!_entry.CheckboxWidget.Checked) return;

				// Guards the clicked entry while it is re-ticked below. The other boxes are only
				// unticked, so their own handlers stop at the Checked test.
				_entry.IgnoreChange = true;
				foreach (TransformGizmoEntry d in m_entries) {
					if (d == _entry) {
						// we are the selected tool
						if (d.CheckboxWidget != null)
							d.CheckboxWidget.Checked = true;
						if (m_toggleButton != null)
							m_toggleButton.FontImagePath = d.ImagePath;

					}
					else {
						// we 'deselect' every tool
						if (d.CheckboxWidget != null)
							d.CheckboxWidget.Checked = false;
					}
				}

				_entry.IgnoreChange = false;
				m_currentGizmo = _entry.Type;
				OnGizmoChanged.Throw(m_currentGizmo);
			});

			_panel.AddChildGadget(gLayout, -1);
		}

		public void SetCurrentGizmo(eTransformGizmo _gizmo) {
			// Returns early when the gizmo is unchanged, leaving the boxes and the button icon as
			// they are.
			if (m_currentGizmo == _gizmo) return;
			m_currentGizmo = _gizmo;
			foreach (TransformGizmoEntry e in m_entries) {
				// Set per entry so that ticking or unticking from code is not taken as a user pick
				// by the handler in SetupEntry.
				e.IgnoreChange = true;
				if (e.Type == m_currentGizmo) {
					// we are the selected tool
					if (e.CheckboxWidget != null)
						e.CheckboxWidget.Checked = true;
					if (m_toggleButton != null)
						m_toggleButton.FontImagePath = e.ImagePath;
				}
				else {
					// we 'deselect' every tool
					if (e.CheckboxWidget != null)
						e.CheckboxWidget.Checked = false;
				}
				e.IgnoreChange = false;
			}
		}

		/// <summary>
		/// Shows the current gizmo's icon on the button at once. Later selection changes keep it
		/// updated.
		/// </summary>
		public void SetToggleButton(Button _button) {
			this.m_toggleButton = _button;
			foreach (TransformGizmoEntry e in m_entries) {
				if (e.Type == m_currentGizmo) {
					m_toggleButton.FontImagePath = e.ImagePath;
					break;
				}
			}
		}

		public void ToggleNextTool() {
			// Steps to the next enum value by its integer. Any result of 4 or more wraps to
			// Translate, so the cycle follows the enum's numeric order.
			int i = ((int)m_currentGizmo) + 1;
			if (i >= 4) {
				// Loop back past the last one to get the first one
				SetCurrentGizmo(eTransformGizmo.Translate);
			}
			else {
				SetCurrentGizmo((eTransformGizmo)i);
			}
			// Raised here because SetCurrentGizmo itself raises nothing, so listeners hear about
			// cycling as well as checkbox picks.
			OnGizmoChanged.Throw(m_currentGizmo);
		}

	}
}
