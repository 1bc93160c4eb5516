/*
 * Picks colours from the image under the pointer: once on press, again on each move while held,
 * and a last time on release, which is the only call that passes true as the final argument to
 * PickColourAt. The pressed button is remembered so drag samples use the same button index, and
 * the pressed flag makes a second press while held do nothing.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(40, ImageToolAttribute.eCategory.SELECTION, "ColourPicker")]
    class ColourPickerTool : BaseTool
    {
        /// <summary>
        /// Button held during a drag, needed because MouseInputOver receives no button index; -1
        /// while nothing is held.
        /// </summary>
        private int m_Button = -1;

        protected override string HotkeyName
        {
            get { return "Select Colour Picker"; }
        }

        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_ColourPicker"; }
        }

        public override string IconFile
        {
            get { return "icon_IE_colourpicker.png"; }
        }

        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            return "ImageEditor_ColourPicker_Info";
        }

        public override string ToolCursor
        {
            get { return "NEW_colourpicker"; }
        }

        public override bool UsesBrush
        {
            get { return false; }
        }

        public override bool ReadOnlyTool
        {
            get { return true; }
        }

        public override bool DisablePinchToZoomOnUse
        {
            get { return true; }
        }

        private bool m_BrushDown;

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex)
                return null;

            if (m_BrushDown)
                return null;

            m_BrushDown = true;
            m_Button = _buttonIndex;

            // Math.Floor rather than a cast, so a position such as -0.5 becomes -1 instead of 0.
            int px = (int)Math.Floor(_px);
            int py = (int)Math.Floor(_py);

            m_editor.PickColourAt(px, py, _buttonIndex, true, false);
            OnBeginUse(this);

            return null;
        }

        public override EditResult MouseInputOver(float _px, float _py, object _params = null)
        {
            int px = (int)Math.Floor(_px);
            int py = (int)Math.Floor(_py);

            if (m_BrushDown)
                m_editor.PickColourAt(px, py, m_Button, true, false);

            return null;
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex)
                return null;

            if (m_BrushDown)
            {
                int px = (int)Math.Floor(_px);
                int py = (int)Math.Floor(_py);

                // Samples with the release's own button index, then clears the drag state so the
                // next press is accepted.
                m_editor.PickColourAt(px, py, _buttonIndex, true, true);

                m_BrushDown = false;
                m_Button = -1;
            }

            // Sent even when no press was recorded.
            OnEndUse(this);
            return null;
        }
    }
}
