/*
 * A one-shot transform tool that flips either the target layer or the current brush, depending on
 * the mode passed to Activate. Mode 1 opens a bitmap edit on the module and then calls
 * MouseInputUp straight away, which flips the target image inside the selection mask and commits
 * the rect that the flip returns. Any other mode flips a clone of the brush bitmap and installs it
 * as a new BitmapBrush. m_flipImage carries the chosen mode from Activate to every later
 * MouseInputUp call.
 */
using System;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    [ImageTool(110, ImageToolAttribute.eCategory.TRANSFORM, "Flip")]
    internal class FlipTool : BaseTool
    {
        /// <summary>
        /// True only when Activate received mode 1; it makes MouseInputUp flip the layer instead of
        /// the brush.
        /// </summary>
        private bool m_flipImage;
        
        public override ToolKeybinding[] DefaultKeyBindings
        {
            get {    return MakeKeyBinding("Y");     }
        }

        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_Flip";   }
        }
        
        public override string IconFile
        {
            get { return "icon_IE_flipvert.png";    }
        }

        public override bool OneShotActivate() {    return true;    }
        
        public override bool Activate(int _mode)
        {
            m_flipImage = _mode == 1;
            if (m_flipImage)
                return BeginFlipImage();
            return BeginFlipBrush();
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params=null)
        {
            // A button index of -1 is ignored and gives no edit result.
            if (_buttonIndex == -1)
                return null;
            
            bool ret = false;
            if (m_flipImage)
                ret = FlipImage();
            else
                ret = FlipBrush(_buttonIndex);

            // A false result (no target image, or any brush flip) returns null instead of
            // DefaultEditResult.
            if (!ret)
                return null;
                
            return DefaultEditResult;
        }

        // Flip Image logic ///////////////////////////////////////////////////
        
        private bool BeginFlipImage()
        {
            ImageEditorModule module = m_editor as ImageEditorModule;
            // The layer is flipped only if the editor is an ImageEditorModule and BeginBitmapEdit
            // succeeds; otherwise Activate reports false.
            if (module != null && module.BeginBitmapEdit())
            {
                // Single shot tool: Flip layer automatically on activate
                MouseInputUp(0.0f, 0.0f, 0, null);
                return true;
            }
            
            return false;
        }

        private bool FlipImage()
        {
            Bitmap32 targetImage = m_editor.TargetImage;
            if (targetImage != null)
            {
                // Flip is limited by the selection mask and returns the changed rect, and
                // committing that rect closes the edit opened in BeginFlipImage.
                irect flipRect = targetImage.Flip(m_editor.SelectionMask);
                m_editor.CommitBitmapEdit(flipRect);
                return true;
            }
            
            return false;
        }
        
        // Flip Brush logic ///////////////////////////////////////////////////
        
        private bool BeginFlipBrush()
        {
           // FlipBrush does not use its button index, so passing 0 here has no effect on the
           // result.
           return FlipBrush(0);
        }
        
        private bool FlipBrush(int _buttonIndex)
        {
            // The clone is flipped and wrapped in a new BitmapBrush, rather than flipping the
            // bitmap held by the current brush.
            Bitmap32 brushImage = m_editor.GetBrush(-1).Bitmap.Clone();
            brushImage.Flip(null);
            m_editor.SetBrush(new BitmapBrush(brushImage), false);
            // Always false, so a brush flip never makes MouseInputUp return an edit result.
            return false;
        }
    }
}
