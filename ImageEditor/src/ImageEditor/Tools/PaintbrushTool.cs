using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools;

/// <summary>
/// Freehand brush: draws into the preview image during a stroke and commits the combined edit
/// rectangle on release.
/// </summary>
[ImageTool(0, ImageToolAttribute.eCategory.DRAW, "Brush")]
public class PaintbrushTool : BaseTool
{
    irect m_editRect = new irect();

    private bool m_bBrushDown;      // true when painting
    private int m_brushIndex;       // current brush in use

    private ipoint m_lastPos;    // end point of previous line segment - not to be drawn
    

    private bool m_snapHoriz;       // snap horizontally
    private bool m_snapVert;        // snap vertically

    /// <summary>
    /// Together these keep a pixel from being blended twice within one stroke where consecutive
    /// segments overlap.
    /// </summary>
    Bitmap8 m_AlphaWritten;         // defines any pixel which has been drawn during the session
    Bitmap8 m_AlphaFrame;           // defines any pixel which has been drawn during this frame

    /// <summary>
    /// Identity of the target image at stroke start; if it changes mid-stroke, the stroke is ended
    /// and restarted on the new one.
    /// </summary>
    Bitmap32 m_lastFrame;

	private bool Snap
	{
		// Reading this clears the snap axis whenever the modifier is up, so the next press picks
		// an axis afresh.
		get
		{
			bool snap = KeyboardShortcuts.Hotkey.IsPressed("Snap Tool Modifier");

			if (!snap)
				m_snapHoriz = m_snapVert = false;

			return snap;
		}
	}

	protected override string HotkeyName { get { return "ImageEditor.SelectPaintbrushTool"; } }

    public override string LocalisedName { get { return "ImageEditor_Tool_Brush"; } }

    public override string IconFile { get { return "icon_IE_pencil.png"; } }

	public override string GetInfoMessage(ref string[] _retLocArgs)
	{
		var snapHotkey = SnapHotkey?.Caption;
		var colourPickerSubTool = KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Colour Picker Subtool")?.Caption;
		_retLocArgs = new string[] { snapHotkey, colourPickerSubTool};
		return "ImageEditor_Paintbrush_Info";
	}

    public override string ToolCursor => "NEW_pencil";
    public override bool DisablePinchToZoomOnUse => true;

    public override void Suspend(bool _bSuspend)
	{
		// Reset snap info
		m_snapVert = m_snapHoriz = false;
	}

    public override EditResult Deactivate(bool _writeChanges)
    {
		EndPaint(_writeChanges);
		return null;
	}

	public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
	{
		if (-1 == _buttonIndex)
			return null;

		m_bBrushDown = true;
		// The first Draw spans from this point to itself, so it stamps a single dab.
		m_lastPos = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
		m_brushIndex = _buttonIndex;
		BitmapBrush brush = m_editor.GetBrush(m_brushIndex);

		int ofsX = brush.Width / 2;
		int ofsY = brush.Height / 2;
		
		ipoint iPos = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
		int minX = iPos.x - ofsX;
		int minY = iPos.y - ofsY;
		// The +1 makes the max edge exclusive, e.g. a 5-wide brush at x=10 covers 8 to 13.
		int maxX = iPos.x + ofsX + 1;
		int maxY = iPos.y + ofsY + 1;

		m_editRect = new irect(minX, minY, maxX, maxY);

		// Resize alpha rendering bitmaps if required.
		int wid = m_editor.TargetImage.Width;
		int hei = m_editor.TargetImage.Height;

		// The masks are reallocated only when the image size changes, then cleared for each new
		// stroke.
		if (m_AlphaFrame == null || m_AlphaFrame.Width != wid || m_AlphaFrame.Height != hei)
			m_AlphaFrame = new Bitmap8(wid, hei);

		if (m_AlphaWritten == null || m_AlphaWritten.Width != wid || m_AlphaWritten.Height != hei)
			m_AlphaWritten = new Bitmap8(wid, hei);

		m_AlphaWritten.Clear();
		m_AlphaFrame.Clear();

		m_lastFrame = m_editor.TargetImage;

		m_editor.PreviewBegin();
		m_editor.PreviewUpdateBegin();
		
		// Start by drawing the current point
		Draw(iPos, brush.Bitmap);

		OnBeginUse.Invoke(this);

		return null;
	}

	public override EditResult MouseInputOver(float _px, float _py, object _params = null)
	{
		int posX = (int) Math.Floor(_px);
		int posY = (int)Math.Floor(_py);

		if (m_bBrushDown)
		{
			if (m_lastFrame != m_editor.TargetImage)
			{
				// Frame has been changed so clean up and contine.
				MouseInputUp(_px, _py, m_brushIndex);
				MouseInputDown(_px, _py, m_brushIndex);
			}

			Bitmap32 brushImg = m_editor.GetBrush(m_brushIndex).Bitmap;
			
			// Moves within the same pixel draw nothing.
			if(m_lastPos != null && posX == m_lastPos.x && posY == m_lastPos.y)
				return null;

			#region Snap

			int halfWid = brushImg.Width / 2;
			int halfHei = brushImg.Height / 2;

			// Calculate mouse delta
			Vector2 delta = new Vector2(posX - m_lastPos.x, posY - m_lastPos.y);

			// Check to see if snap is active
			if (Snap)
			{
				if (!m_snapHoriz && !m_snapVert)
				{
					// The axis is fixed by the first movement after snapping begins: horizontal
					// movement wins, so a diagonal first step snaps horizontally.
					if((posX - m_lastPos.x) != 0)
						m_snapHoriz = true;
					else if ((posY - m_lastPos.y) != 0)
						m_snapVert = true;
				}

				if(m_snapHoriz)
				{
					posY = m_lastPos.y;
				}
				else if (m_snapVert)
				{
					posX = m_lastPos.x;
				}
			}

			#endregion

			// Perform simple line draws to avoid excess segment draws.
			// An update will be made when at least one pixel is drawn.
			float deltaLength = delta.Length;

			bool bDraw = false;

			if ((Math.Abs(deltaLength)) > 0)
			{
				m_editor.PreviewUpdateBegin(false);
				bDraw |= Draw(new ipoint(posX, posY), brushImg);

				if (bDraw)
				{
					// Store the combined bounds of this edit change
					int minX = Math.Min(posX, m_lastPos.x) - halfWid;
					int minY = Math.Min(posY,	m_lastPos.y) - halfHei;
					int maxX = Math.Max(posX, m_lastPos.x) + halfWid + 1;
					int maxY = Math.Max(posY, m_lastPos.y) + halfHei + 1;

					irect editRect = new irect(minX, minY, maxX, maxY);

					m_editRect = ImageUtils.MergeRects(editRect, m_editRect);

					// Store previous pos for next line segment
					m_lastPos = new ipoint(posX, posY);

					// Update this region
					m_editor.PreviewUpdateEnd(editRect);
				}
			}
		}

		return null;
	}

	private void EndPaint(bool _apply)
	{
		// Its possible that we might call this function unnecessarily, because a tool can call FinishPaint, but if the tool changes before that
		// happens then we call finish paint anyways. So just make sure we're in a use state.
		if (m_bBrushDown)
		{
			m_bBrushDown = false;

			m_snapVert = false;
			m_snapHoriz = false;

			m_editor.PreviewUpdateEnd(m_editRect);
			m_editor.PreviewEnd(_apply);

			if (_apply == true)
			{
				m_editor.CommitBitmapEdit(m_editRect);
			}


			OnEndUse?.Invoke(this);
		}
	}

	public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
	{
		// Ignore middle mouse button
		if (-1 == _buttonIndex)
			return null;

		EndPaint(true);

		return null;
	}

	// Draw a line between _Pt and lastPos.
	// Copy alpha values before this stroke using lastAlpha. It will remove superfluous overlap.
	// Overlap within this stroke are represented by tempAlpha.
	internal bool Draw(ipoint pt, Bitmap32 brushImg)
	{
		bool bDrew = false;

		Bitmap8 selectionMask = m_editor.SelectionMask;
		ipoint snapInt = m_editor.GetSnapInterval();

		int halfWid = brushImg.Width / 2;
		int halfHei = brushImg.Height / 2;

		int minX = Math.Min(pt.x, m_lastPos.x) - halfWid;
		int minY = Math.Min(pt.y, m_lastPos.y) - halfHei;
		int maxX = Math.Max(pt.x, m_lastPos.x) + halfWid + 1;
		int maxY = Math.Max(pt.y, m_lastPos.y) + halfHei + 1;

		irect editRect = new irect(minX, minY, maxX, maxY);

		Bitmap32 previewImg = m_editor.PreviewImage;

		// Swap last alpha and frame alpha to exclude previous stroke.
		m_AlphaFrame.CopyRegion(m_AlphaWritten, editRect);

		// Draw interval
		if (snapInt != null)
		{
			// With a snap interval, the brush is stamped at spaced points along the line instead
			// of drawn as a continuous line.
			List<ipoint> ptList = ImageUtils.GetLinePoints(m_lastPos, pt, snapInt);

			foreach(ipoint intPt in ptList)
			{
				bDrew |= previewImg.DrawLine(intPt, intPt, brushImg, m_AlphaFrame, selectionMask);
			}
		}
		else
			bDrew |= previewImg.DrawLine(m_lastPos, pt, brushImg, m_AlphaFrame, selectionMask);
		// Copy frame alpha data to our last alpha, so we can exclude this from the next stroke
		m_AlphaWritten.CopyRegion(m_AlphaFrame, editRect);

		return bDrew;
	}
}
