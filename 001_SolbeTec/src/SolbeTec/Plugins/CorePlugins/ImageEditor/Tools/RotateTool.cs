/*
 * A one-shot, read-only tool that turns the current brush bitmap a quarter turn as soon as it is
 * activated: -90 degrees when either Shift key is held, otherwise 90. The rotated bitmap comes
 * back through an out parameter and becomes a new BitmapBrush. Activate returns false whatever the
 * mode.
 */
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    [ImageTool(100, ImageToolAttribute.eCategory.NONE, "Rotate")]
    internal class RotateTool : BaseTool
    {
        public override ToolKeybinding[] DefaultKeyBindings
        {
            get {    return MakeKeyBinding("Z");     }
        }

        public override string IconFile
        {
            // No icon file is given for this tool.
            get { return null;  }
        }

        public override bool ReadOnlyTool
        {
            get { return true;  }
        }

        public override bool OneShotActivate() { return true; }
        
        public override bool Activate(int _splitMode)
        {
            RotateBrush();
            // The brush is rotated before this false result is returned, and the split mode is not
            // used.
            return false;
        }
        
        private bool RotateBrush()
        {
            // Unlike the flip and mirror tools, the brush bitmap is not cloned here; Rotate hands
            // back its result through rotBrush.
            Bitmap32 brushImage = m_editor.GetBrush(-1).Bitmap;

            float direction;
            if (GUI.KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.LeftShift) ||
                GUI.KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.RightShift))
            {
                direction = -90.0f;
            }
            else
            {
                direction = 90.0f;
            }

            Bitmap32 rotBrush;
            // The null argument sits where the flip and mirror tools pass a selection mask.
            brushImage.Rotate(direction, null, out rotBrush);
            
            m_editor.SetBrush(new BitmapBrush(rotBrush), false);
            return false;
        }
    }
}
