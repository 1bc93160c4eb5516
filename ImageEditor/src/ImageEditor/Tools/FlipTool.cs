/*
 * Flips either the target image or the current brush as a one-shot action. Activate with mode 1
 * opens a bitmap edit and immediately runs MouseInputUp, which flips the image within the
 * selection mask and commits the changed rectangle. Any other mode flips a clone of the current
 * brush and installs it as the new brush.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(110, ImageToolAttribute.eCategory.TRANSFORM, "Flip")]
    class FlipTool : BaseTool
    {
        protected override string HotkeyName { get { return "ImageEditor.SelectFlipTool"; } }
        public override string LocalisedName { get { return "ImageEditor_Tool_Flip"; } }
        public override string IconFile { get { return "icon_IE_flipvert.png"; } }
        bool m_flipImage;

        public override bool OneShotActivate()
        {
            return true;
        }

        public override bool Activate(int _mode)
        {
            m_flipImage = (_mode == 1);
            if (m_flipImage)
            {
                return BeginFlipImage();
            }
            else
            {
                return BeginFlipBrush();
            }
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex) return null;

            bool done = false;
            if (m_flipImage)
            {
                done = FlipImage();
            }
            else
            {
                done = FlipBrush(_buttonIndex);
            }

            OnBeginUse(this);

            if (!done)
            {
                return null;
            }
            // DefaultEditResult is returned only after an image flip.
            return DefaultEditResult;
        }

        private bool BeginFlipImage()
        {
            ImageEditorModule imageEditor = m_editor as ImageEditorModule;
            if (null != imageEditor)
            {
                if (imageEditor.BeginBitmapEdit())
                {
                    // The flip runs at once through the normal release path, as button 0 at (0,0).
                    MouseInputUp(0, 0, 0);
                    return true;
                }
            }
            return false;
        }

        private bool FlipImage()
        {
            // Flip the image
            Bitmap32 bitmap = m_editor.TargetImage;
            if (null != bitmap)
            {
                irect rect = bitmap.Flip(m_editor.SelectionMask);
                m_editor.CommitBitmapEdit(rect);

                return true;
            }
            return false;
        }

        private bool BeginFlipBrush()
        {
            return FlipBrush(0);
        }

        private bool FlipBrush(int _buttonIndex)
        {
            // The flipped clone is installed as a new BitmapBrush. This method always returns
            // false, so MouseInputUp gives no edit result for a brush flip.
            Bitmap32 bitmap = m_editor.GetBrush(-1).Bitmap.Clone();
            bitmap.Flip(null);
            m_editor.SetBrush(new BitmapBrush(bitmap));

            return false;
        }
    }
}
