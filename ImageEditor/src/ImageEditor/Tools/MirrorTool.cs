/*
 * One-shot tool that either mirrors the target image (mode 1) or swaps the current brush for a
 * mirrored copy. For the image, Activate opens a bitmap edit and immediately calls MouseInputUp,
 * which mirrors within the selection mask and commits the changed region.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools;

[ImageTool(120, ImageToolAttribute.eCategory.TRANSFORM, "Mirror")]
class MirrorTool : BaseTool
{

	protected override string HotkeyName { get { return "ImageEditor.SelectMirrorTool"; } }

	public override string LocalisedName { get { return "ImageEditor_Tool_Mirror"; } }

	public override string IconFile { get { return "icon_IE_fliphor.png"; } }

	bool m_mirrorImage;

	public override bool OneShotActivate()
	{
		return true;
	}
	
	public override bool Activate(int _mode)
	{
		m_mirrorImage = _mode == 1;
		
		if (m_mirrorImage)
			return BeginMirrorImage();
		else
			return BeginMirrorBrush();
	}

	public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
	{
		// Ignore middle mouse button
		if (-1 == _buttonIndex)
			return null;

		bool bSuccess = false;
		if (m_mirrorImage)
			bSuccess = MirrorImage();
		else
			bSuccess = MirrorBrush(_buttonIndex);

		OnBeginUse.Invoke(this);

		if (!bSuccess)
			return null;

		return DefaultEditResult;
	}

	bool BeginMirrorImage()
	{
		ImageEditorModule mod = m_editor as ImageEditorModule;

		// After we call BeginBitmapEdit, an edit-result bitmap is being displayed. Theoretically any calls after this
		// will be interrupting our mouse down/up pairing so we pass in 0, 0
		if (mod != null && mod.BeginBitmapEdit())
		{
			// Passing button 0 avoids the -1 early return so MirrorImage runs.
			MouseInputUp(0f, 0f, 0); // MirrorImage part of this 
			return true;
		}

		return false;
	}

	bool MirrorImage()
	{
		Bitmap32 bitmap = m_editor.TargetImage;

		if (bitmap != null)
		{
			irect mirrorReg = bitmap.Mirror(m_editor.SelectionMask);

			m_editor.CommitBitmapEdit(mirrorReg);

			return true;
		}

		return false;
	}

	bool BeginMirrorBrush()
	{
		return MirrorBrush(0);
	}

	bool MirrorBrush(int _buttonIndex)
	{
		BitmapBrush brush = m_editor.GetBrush(-1);

		// The brush bitmap is cloned before mirroring, so the old brush's bitmap is not flipped in
		// place. Returning false makes MouseInputUp give null rather than DefaultEditResult.
		Bitmap32 mirrorBrush = brush.Bitmap.Clone();
		mirrorBrush.Mirror();
		m_editor.SetBrush(new BitmapBrush(mirrorBrush));
		return false;
	}
}
