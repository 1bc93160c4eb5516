/*
 * Rotates the current brush by a quarter turn when the tool is activated, by -90 degrees while
 * either Shift key is held and by 90 otherwise, then installs the rotated bitmap as the editor's
 * brush.
 */
using Core.CoreOS.Input;
using SolbeTec.GUI;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(100, ImageToolAttribute.eCategory.NONE, "Rotate")]
    class RotateTool : BaseTool
    {
        protected override string HotkeyName => "ImageEditor.SelectRotateImageTool";

        public override string IconFile => null;
        public override bool ReadOnlyTool => true;
        public override bool DisablePinchToZoomOnUse => true;

        public override bool OneShotActivate() => true;

        public override bool Activate(int _splitMode)
        {
            RotateBrush();
            return false;
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // A release only signals use; the rotation itself happens in Activate.
            OnBeginUse(this);
            return null;
        }

        /// <summary>
        /// Always returns false, and Activate ignores the result.
        /// </summary>
        private bool RotateBrush()
        {
            Bitmap32 brush = m_editor.GetBrush( -1 ).Bitmap;

            float rot_degrees;
            if (KeyboardManager.IsKeyDown( Key.LeftShift ) || KeyboardManager.IsKeyDown( Key.RightShift ))
            {
                rot_degrees = -90;
            }
            else
            {
                rot_degrees = 90;
            }

            Bitmap32 rotated;
            brush.Rotate( rot_degrees, null, out rotated );

            m_editor.SetBrush( new BitmapBrush(rotated), false );

            return false;
        }
    }
}
