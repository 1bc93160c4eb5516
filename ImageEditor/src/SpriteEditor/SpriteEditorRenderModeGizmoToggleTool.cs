/*
 * Drives the sprite editor's popup for picking the vector sprite render mode: solid, wireframe, or
 * both. The constructor records three entries, and Setup later creates one checkbox-and-image
 * layout per entry inside the popup panel. The checkboxes behave as a radio group. Every route
 * that changes the mode updates m_currentGizmo, checks only the selected entry's checkbox and sets
 * the toggle button's icon to that entry's image. These routes are a checkbox pick,
 * SetCurrentGizmo and ToggleNextTool. OnGizmoChanged is raised on checkbox picks and by
 * ToggleNextTool, but not by SetCurrentGizmo on its own.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;

using SolbeTec.GUI.Layout;

using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.SpriteEditor
{
	internal class SpriteEditorRenderModeGizmoToggleTool : ToolWidget.IToolSettings
    {
        public delegate void RenderModeGizmoToolChanged(SequenceCanvas.eVectorSpriteRenderMode _gizmo);

        /// <summary>
        /// The widget fields stay null until SetupEntry runs for the entry. IgnoreChange is set
        /// while checkboxes are changed in code, so their value-changed handler returns early.
        /// </summary>
        class RenderModeGizmoEntry
        {
            public SequenceCanvas.eVectorSpriteRenderMode Type { get; set; }
            public CheckBox CheckboxWidget { get; set; }
            public string Name { get; set; }
            public Image ImageWidget { get; set; }
            public string ImagePath { get; set; }
            public bool IgnoreChange { get; set; }
        }

        private const string GizmoLayoutName = "SpriteEditor_RenderModeGizmoToggleEntry";

        public string LayoutName { get { return "SpriteEditor_RenderModeGizmoToggle"; } }

        private GUIBase m_owner;
        /// <summary>
        /// Raised with the new mode after a checkbox pick or a ToggleNextTool call.
        /// </summary>
        public WeakEventStruct<RenderModeGizmoToolChanged> OnGizmoChanged = new WeakEventStruct<RenderModeGizmoToolChanged>();
        public SequenceCanvas.eVectorSpriteRenderMode CurrentGizmo { get { return m_currentGizmo; } }

        private SequenceCanvas.eVectorSpriteRenderMode m_currentGizmo;
        private List<RenderModeGizmoEntry> m_entries = new List<RenderModeGizmoEntry>();
        private Button m_toggleButton;

        /// <summary>
        /// The order of the AddEntry calls fixes the order of the rows in the popup.
        /// </summary>
        public SpriteEditorRenderModeGizmoToggleTool(GUIBase _owner, SequenceCanvas.eVectorSpriteRenderMode _currentTool)
        {
            m_owner = _owner;
            m_currentGizmo = _currentTool;
            AddEntry(SequenceCanvas.eVectorSpriteRenderMode.Solid, "SpriteEditor_ToggleGizmoSolid", "SpriteEditor/icon_rendermode_solid.png");
            AddEntry(SequenceCanvas.eVectorSpriteRenderMode.Wireframe, "SpriteEditor_ToggleGizmoWireframe", "SpriteEditor/icon_rendermode_wireframe.png");
            AddEntry(SequenceCanvas.eVectorSpriteRenderMode.SolidAndWireframe, "SpriteEditor_ToggleGizmoSolidAndWireframe", "SpriteEditor/icon_rendermode_solidandwireframe.png");
        }

        private void AddEntry(SequenceCanvas.eVectorSpriteRenderMode _tool, string _name, string _icon)
        {
            RenderModeGizmoEntry entry = new RenderModeGizmoEntry();
            entry.Type = _tool;
            entry.ImagePath = _icon;
            entry.Name = _name;
            m_entries.Add(entry);
        }

        /// <summary>
        /// A null gadget reports the missing layout and adds no rows. Each call creates fresh row
        /// layouts and rebinds every entry's widgets.
        /// </summary>
        public void Setup(GUIBase _gadget, ToolWidget.SettingsPopup _parent)
        {
            GUIBase gui = _gadget;
            if (gui == null)
            {
                YYDebug.MissingLayout(LayoutName);
                return;
            }
            foreach (RenderModeGizmoEntry entry in m_entries)
            {
                SetupEntry(gui, entry);
            }
        }

        void SetupEntry(GUIBase _panel, RenderModeGizmoEntry _entry)
        {

            IList<IGadget> gizmoEntryGadgets = LayoutManager.CreateLayout(GizmoLayoutName);
            // The entry layout must produce exactly one root gadget; otherwise this entry gets no
            // row and its widgets stay as they were.
            if (gizmoEntryGadgets == null || gizmoEntryGadgets.Count != 1)
            {
                YYDebug.MissingLayout(GizmoLayoutName);
                return;
            }
            GUIBase gizmoEntry = (GUIBase)gizmoEntryGadgets[0];
            _entry.CheckboxWidget = gizmoEntry.FindGadget<CheckBox>("rendermode_gizmo_checkbox");
            _entry.ImageWidget = gizmoEntry.FindGadget<Image>("rendermode_gizmo_image");
            _entry.CheckboxWidget.LocalisedLabel = _entry.Name;
            _entry.CheckboxWidget.Checked = m_currentGizmo == _entry.Type;
            // Unchecking is ignored, so clicking the checked box cannot leave no mode selected.
            // Setting this entry's box to true re-enters this handler, which returns because of
            // IgnoreChange. Clearing the other boxes also re-enters their handlers, which return
            // because those boxes are now unchecked.
            _entry.CheckboxWidget.OnValueChanged.DoEveryTime(delegate (string _value)
            {
                if (_entry.IgnoreChange)
                {
                    return;
                }
                if (!_entry.CheckboxWidget.Checked)
                {
                    return;
                }
                _entry.IgnoreChange = true;
                foreach(RenderModeGizmoEntry entry in m_entries)
                {
                    if (entry == _entry)
                    {
                        if (entry.CheckboxWidget != null)
                        {
                            entry.CheckboxWidget.Checked = true;
                        }
                        if (m_toggleButton != null)
                        {
                            m_toggleButton.Icon = entry.ImagePath;
                        }
                    }
                    else
                    {
                        if (entry.CheckboxWidget != null)
                        {
                            entry.CheckboxWidget.Checked = false;
                        }
                    }
                }
                _entry.IgnoreChange = false;

                // The mode is committed and announced only after every checkbox and the toggle
                // icon already show it.
                m_currentGizmo = _entry.Type;
                OnGizmoChanged.Throw(m_currentGizmo);
            });
            _panel.AddChildGadget(gizmoEntry, -1);
        }

        /// <summary>
        /// Returns at once if the mode is unchanged. Each entry's IgnoreChange is set around its
        /// checkbox write, so no handler announces the change, and this method raises no event
        /// itself.
        /// </summary>
        public void SetCurrentGizmo(SequenceCanvas.eVectorSpriteRenderMode _gizmo)
        {
            if (m_currentGizmo == _gizmo)
            {
                return;
            }
            m_currentGizmo = _gizmo;
            foreach (RenderModeGizmoEntry entry in m_entries)
            {
                entry.IgnoreChange = true;
                if (entry.Type == m_currentGizmo)
                {
                    if (entry.CheckboxWidget != null)
                    {
                        entry.CheckboxWidget.Checked = true;
                    }
                    if (m_toggleButton != null)
                    {
                        m_toggleButton.Icon = entry.ImagePath;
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
        /// Shows the current mode's icon on the button right away; later mode changes keep updating
        /// it.
        /// </summary>
        public void SetToggleButton(Button _button)
        {
            m_toggleButton = _button;
            foreach (RenderModeGizmoEntry entry in m_entries)
            {
                if (entry.Type == m_currentGizmo)
                {
                    m_toggleButton.Icon = entry.ImagePath;
                    break;
                }
            }
        }

        /// <summary>
        /// Steps through the modes by numeric enum value and wraps to Solid at 3. For example, a
        /// value of 1 becomes 2, while 2 becomes 3 and so wraps to Solid. It always raises
        /// OnGizmoChanged afterwards, because SetCurrentGizmo does not.
        /// </summary>
        public void ToggleNextTool()
        {
            int nextToolId = (int)m_currentGizmo + 1;
            if (nextToolId >= 3)
            {
                SetCurrentGizmo(SequenceCanvas.eVectorSpriteRenderMode.Solid);
            }
            else
            {
                SetCurrentGizmo((SequenceCanvas.eVectorSpriteRenderMode)nextToolId);
            }
            OnGizmoChanged.Throw(m_currentGizmo);
        }
    }
}
