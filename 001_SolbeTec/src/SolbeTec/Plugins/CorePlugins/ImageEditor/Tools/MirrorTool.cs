/*
 * A one-shot transform tool that mirrors either the target layer or the current brush, depending
 * on the mode passed to Activate. Mode 1 opens a bitmap edit on the module and then calls
 * MouseInputUp straight away, which mirrors the target image inside the selection mask and commits
 * the rect that Mirror returns. Any other mode mirrors a clone of the brush bitmap and installs it
 * as a new BitmapBrush. m_mirrorImage carries the chosen mode from Activate to every later
 * MouseInputUp call.
 */
using System;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    [ImageTool(120, ImageToolAttribute.eCategory.TRANSFORM, "Mirror")]
    internal class MirrorTool : BaseTool
    {
        /// <summary>
        /// True only when Activate received mode 1; it makes MouseInputUp mirror the layer instead
        /// of the brush.
        /// </summary>
        private bool m_mirrorImage;
        
        public override ToolKeybinding[] DefaultKeyBindings
        {
            get {    return MakeKeyBinding("X");     }
        }

        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_Mirror"; }
        }
        
        public override string IconFile
        {
            get { return "icon_IE_fliphor.png"; }
        }

        public override bool OneShotActivate() { return true; }
        
        public override bool Activate(int _mode)
        {
            m_mirrorImage = _mode == 1;
            if (m_mirrorImage)
                return BeginMirrorImage();
            return BeginMirrorBrush();
        }

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params=null)
        {
            // A button index of -1 is ignored and gives no edit result.
            if (_buttonIndex == -1)
                return null;
            
            bool ret = false;
            if (m_mirrorImage)
                ret = MirrorImage();
            else
                ret = MirrorBrush(_buttonIndex);

            // A false result (no target image, or any brush mirror) returns null instead of
            // DefaultEditResult.
            if (!ret)
                return null;
                
            return DefaultEditResult;
        }
        
        // Mirror Image logic /////////////////////////////////////////////////

        private bool BeginMirrorImage()
        {
            ImageEditorModule module = m_editor as ImageEditorModule;
            // The layer is mirrored only if the editor is an ImageEditorModule and BeginBitmapEdit
            // succeeds; otherwise Activate reports false.
            if (module != null && module.BeginBitmapEdit())
            {
                // Single shot tool: Mirror layer automatically on activate
                MouseInputUp(0.0f, 0.0f, 0, null);
                return true;
            }

            return false;
        }

        private bool MirrorImage()
        {
            Bitmap32 targetImage = m_editor.TargetImage;
            if (targetImage != null)
            {
                // Mirror is limited by the selection mask and returns the changed rect, and
                // committing that rect closes the edit opened in BeginMirrorImage.
                irect mirrorRect = targetImage.Mirror(m_editor.SelectionMask);
                m_editor.CommitBitmapEdit(mirrorRect);
                return true;
            }
            
            return false;
        }

        // Mirror Brush logic /////////////////////////////////////////////////
                
        private bool BeginMirrorBrush()
        {
           // MirrorBrush does not use its button index, so passing 0 here has no effect on the
           // result.
           return MirrorBrush(0);
        }
        
        private bool MirrorBrush(int _buttonIndex)
        {
            // The clone is mirrored and wrapped in a new BitmapBrush, rather than mirroring the
            // bitmap held by the current brush.
            Bitmap32 brushImage = m_editor.GetBrush(-1).Bitmap.Clone();
            brushImage.Mirror(null);
            m_editor.SetBrush(new BitmapBrush(brushImage), false);
            // Always false, so a brush mirror never makes MouseInputUp return an edit result.
            return false;
        }
    }
}
