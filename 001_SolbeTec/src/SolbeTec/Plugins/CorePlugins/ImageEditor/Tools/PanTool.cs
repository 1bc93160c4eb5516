/*
 * A transform tool that drags the current selection: a button press picks it up at the pointer,
 * moves follow the pointer while the button is held, and release ends the drag. m_bInputDown links
 * the three handlers, and StopAnimOnEdit asks for animation to stop while editing.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    [ImageTool(130, ImageToolAttribute.eCategory.TRANSFORM, "Pan")]
    class PanTool : BaseTool
    {
        public const string kPanCursor = "cursor_pan";

        /// <summary>
        /// True from an accepted MouseInputDown until the matching MouseInputUp; it gates
        /// MoveSelection.
        /// </summary>
        private bool m_bInputDown;
        
        public override ToolKeybinding[] DefaultKeyBindings
        {
            get { return MakeKeyBinding("M");   }
        }
        
        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_Pan";  }
        }
        
        public override string IconFile
        {
            get { return "icon_IE_pan.png";  }
        }
        
        public override string GetInfoMessage      (ref string[] _retLocArgs)
        {
            return "ImageEditor_PanTool_Info";
        }

        public override string ToolCursor
        {
            get { return "NEW_cursor_pan"; }
        }
        
        public override bool StopAnimOnEdit
        {
            get { return true; }
        }
        
        public override bool UsesBrush
        {
            get {   return false;   }
        }
        
        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params=null)
        {
            if (_buttonIndex == -1)
                return null;
            // The pickup point is the pointer position itself, so later MoveSelection calls work
            // from where the drag began.
            m_editor.PickupSelection(_px, _py);
            m_bInputDown = true;
            return null;
        }

        public override EditResult MouseInputMove(float _px, float _py, object _params=null)
        {
            // Moves without a held button are ignored, so hovering never shifts the selection.
            if (m_bInputDown) 
                m_editor.MoveSelection(_px, _py);
                
            return null;
        }
        
        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params=null)
        {
            // A button index of -1 is ignored and does not end the drag.
            if (_buttonIndex == -1)
                return null;
                
            if (m_bInputDown)
                m_bInputDown = false;
            
            return null;
        }
    }
}
