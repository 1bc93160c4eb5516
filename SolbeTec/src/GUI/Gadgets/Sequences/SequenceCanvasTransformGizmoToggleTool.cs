/*
 * Tool-widget settings that let the user pick one of four transform gizmos (translate, scale,
 * rotate, origin) from a popup of checkboxes that act like radio buttons, and show the chosen
 * gizmo's icon on a toggle button. The constructor creates the entries and Setup builds one
 * checkbox layout per entry into the popup panel. Checking a box unchecks the others, records the
 * gizmo and raises OnGizmoChanged. SetCurrentGizmo and ToggleNextTool change the selection from
 * code, and each entry's IgnoreChange flag stops its handler from reacting while checkboxes are
 * set programmatically.
 */
using Graphics;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    class SequenceCanvasTransformGizmoToggleTool : ToolWidget.ToolWidget.IToolSettings
    {
        public delegate void TransformGizmoToolChanged(eTransformGizmo _gizmo);
        public WeakEventStruct<TransformGizmoToolChanged> OnGizmoChanged = new WeakEventStruct<TransformGizmoToolChanged>();

        private GUIBase m_owner;

        /// <summary>
        /// Entry widgets stay null until Setup has built them, which is why every update checks
        /// CheckboxWidget for null.
        /// </summary>
        private List<TransformGizmoEntry> m_entries = new List<TransformGizmoEntry>();

        /// <summary>
        /// Layout for a single checkbox row; LayoutName is the layout of the whole popup.
        /// </summary>
        private const string GizmoLayoutName = "SequenceEditor_TransformGizmoToggleEntry";
        public string LayoutName { get { return "SequenceEditor_TransformGizmoToggle"; } }

        private eTransformGizmo m_currentGizmo;
        public eTransformGizmo CurrentGizmo { get { return m_currentGizmo; } }

        private Button m_toggleButton;

        public SequenceCanvasTransformGizmoToggleTool(GUIBase _owner, eTransformGizmo _currentTool)
        {
            m_owner = _owner;

            m_currentGizmo = _currentTool;

            AddEntry(eTransformGizmo.Translate, "SequenceCanvas_ToggleGizmoTranslate", global::Graphics.IconTTF.ToString("canvas_icon_font", "canvas_tool_move"));
            AddEntry(eTransformGizmo.Scale, "SequenceCanvas_ToggleGizmoScale", global::Graphics.IconTTF.ToString("canvas_icon_font", "canvas_tool_scale"));
            AddEntry(eTransformGizmo.Rotate, "SequenceCanvas_ToggleGizmoRotate", global::Graphics.IconTTF.ToString("canvas_icon_font", "canvas_tool_rotate"));
            AddEntry(eTransformGizmo.Origin, "SequenceCanvas_ToggleGizmoOrigin", global::Graphics.IconTTF.ToString("canvas_icon_font", "canvas_tool_origin"));
        }

        private void AddEntry(eTransformGizmo _tool, string _name, string _icon)
        {
            TransformGizmoEntry entry = new TransformGizmoEntry();
            entry.Type = _tool;
            entry.ImagePath = _icon;
            entry.Name = _name;

            m_entries.Add(entry);
        }

        /// <summary>
        /// A null panel reports the popup layout as missing and builds nothing.
        /// </summary>
        public void Setup(GUIBase _gadget, ToolWidget.ToolWidget.SettingsPopup _parent)
        {
            GUIBase panel = _gadget;
            if (panel == null)
            {
                YYDebug.MissingLayout(LayoutName);
                return;
            }

            foreach (var itr in m_entries)
            {
                SetupEntry(panel, itr);
            }
        }

        private void SetupEntry(GUIBase _panel, TransformGizmoEntry _entry)
        {
            // The row layout must yield exactly one gadget; otherwise this entry is skipped and
            // keeps null widgets.
            IList<IGadget> gadgetLayout = LayoutManager.CreateLayout(GizmoLayoutName);
            if (gadgetLayout == null || gadgetLayout.Count != 1)
            {
                YYDebug.MissingLayout(GizmoLayoutName);
                return;
            }

            GUIBase checkboxEntry = (GUIBase)gadgetLayout[0];

            _entry.CheckboxWidget = checkboxEntry.FindGadget<CheckBox>("gizmo_checkbox");
            _entry.ImageWidget = checkboxEntry.FindGadget<Image>("gizmo_image");

            _entry.CheckboxWidget.LocalisedLabel = _entry.Name;
            // The initial tick reflects the gizmo passed to the constructor or set since.
            _entry.CheckboxWidget.Checked = m_currentGizmo == _entry.Type;

            _entry.CheckboxWidget.OnValueChanged.DoEveryTime(new InputValueChanged((string _value) =>
            {
                // Set while this handler or SetCurrentGizmo assigns Checked, so those assignments
                // do not re-enter the selection logic.
                if (_entry.IgnoreChange)
                {
                    return;
                }

                // Unchecks are ignored, including those caused below when other boxes are cleared,
                // so only a newly checked box changes the selection.
                if (!_entry.CheckboxWidget.Checked)
                {
                    return;
                }

                _entry.IgnoreChange = true;

                foreach (var otherEntry in m_entries)
                {
                    if (otherEntry == _entry)
                    {
                        if (otherEntry.CheckboxWidget != null)
                        {
                            otherEntry.CheckboxWidget.Checked = true;
                        }
                        if (m_toggleButton != null)
                        {
                            m_toggleButton.FontImagePath = otherEntry.ImagePath;
                        }
                    }
                    else
                    {
                        if (otherEntry.CheckboxWidget != null)
                        {
                            otherEntry.CheckboxWidget.Checked = false;
                        }
                    }
                }

                _entry.IgnoreChange = false;

                m_currentGizmo = _entry.Type;

                OnGizmoChanged.Throw(m_currentGizmo);
            }));

            _panel.AddChildGadget(checkboxEntry);
        }

        /// <summary>
        /// Changes the selection silently: it returns early on the same gizmo and never raises
        /// OnGizmoChanged, leaving that to callers such as ToggleNextTool.
        /// </summary>
        public void SetCurrentGizmo(eTransformGizmo _gizmo)
        {
            if (m_currentGizmo == _gizmo)
            {
                return;
            }

            m_currentGizmo = _gizmo;

            foreach (var entry in m_entries)
            {
                // Suppresses this entry's handler while its Checked value is forced to match the
                // new gizmo.
                entry.IgnoreChange = true;

                if (entry.Type == m_currentGizmo)
                {
                    if (entry.CheckboxWidget != null)
                    {
                        entry.CheckboxWidget.Checked = true;
                    }
                    if (m_toggleButton != null)
                    {
                        m_toggleButton.FontImagePath = entry.ImagePath;
                    }
                }
                else
                {
                    if (entry.CheckboxWidget != null)
                    {
                        entry.CheckboxWidget.Checked = false;
                    }
                }

                entry.IgnoreChange = false;
            }
        }

        /// <summary>
        /// Applies the current gizmo's icon as soon as the button is attached, then keeps it in
        /// step through later selection changes.
        /// </summary>
        public void SetToggleButton(Button _button)
        {
            m_toggleButton = _button;

            foreach (var entry in m_entries)
            {
                if (entry.Type == m_currentGizmo)
                {
                    m_toggleButton.FontImagePath = entry.ImagePath;
                    break;
                }
            }
        }

        /// <summary>
        /// Steps to the gizmo whose enum value is one higher, wrapping to Translate once the value
        /// reaches 4; e.g. a current value of 3 gives 4, which wraps. The event is raised here
        /// because SetCurrentGizmo does not raise it.
        /// </summary>
        public void ToggleNextTool()
        {
            int nextTool = (int)m_currentGizmo + 1;

            if (nextTool >= 4)
            {
                SetCurrentGizmo(eTransformGizmo.Translate);
            }
            else
            {
                SetCurrentGizmo((eTransformGizmo)nextTool);
            }

            OnGizmoChanged.Throw(m_currentGizmo);
        }

        /// <summary>
        /// Per-gizmo record that ties the enum value, localisation key and icon to the widgets
        /// built in SetupEntry.
        /// </summary>
        class TransformGizmoEntry
        {
            public eTransformGizmo Type { get; set; }
            public CheckBox CheckboxWidget { get; set; }
            public string Name { get; set; }
            public Image ImageWidget { get; set; }
            public string ImagePath { get; set; }
            public bool IgnoreChange { get; set; }
        }
    }
}
