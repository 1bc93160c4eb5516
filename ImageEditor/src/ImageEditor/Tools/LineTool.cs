/*
 * Draws a straight line with the current brush, shown as a live preview until release.
 * MouseInputDown captures the brush for the pressed button, starts the editor preview, sizes two
 * alpha buffers to the target image and calls MouseInputOver at once. Each move to a new whole
 * pixel redraws the full line from the start point into the preview. MouseInputUp ends the preview
 * and commits the last drawn region. Holding the snap modifier during a stroke holds the line to
 * horizontal, vertical or 45°.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.ImageEditor.Tools;

[ImageTool(30, ImageToolAttribute.eCategory.DRAW)]
public sealed class LineTool : BaseTool
{
	private bool m_BrushDown;
	private ipoint m_StartPos;
	private irect m_EditRect;
	/// <summary>
	/// Last pixel drawn to; a new line is drawn only when the pointer reaches a different whole
	/// pixel, or on commit.
	/// </summary>
	private ipoint m_LastPos = new ipoint(-1, -1);

	private BitmapBrush m_CurrentBrush;
	private BitmapBrush m_PreviewBrush;

	/// <summary>
	/// Half the brush size in whole pixels, used to centre the brush and to pad the edit rectangle;
	/// for example, a 5-pixel brush gives 2.
	/// </summary>
	private int m_HalfBrushWidth;
	private int m_HalfBrushHeight;
	private bool m_Commit;
	private bool m_Snap;
	/// <summary>
	/// Image-sized alpha buffers, reallocated only when the target size changes and cleared at the
	/// start of every stroke.
	/// </summary>
	private Bitmap8 m_AlphaWritten;
	private Bitmap8 m_AlphaFrame;

	protected override string HotkeyName => "ImageEditor.SelectLineTool";
	public override string LocalisedName => "ImageEditor_Tool_Line";
	public override string IconFile => "icon_IE_line.png";

	public override string GetInfoMessage(ref string[] _retLocArgs)
	{
		// The snap hotkey's caption is passed as the message argument, and it is null when there
		// is no snap hotkey.
		string modifier = SnapHotkey?.Caption;
		_retLocArgs = new[] { modifier };
		return "ImageEditor_LineTool_Info";
	}

	public override string ToolCursor => "line_cursor";
	public override bool StopAnimOnEdit => true;
	public override bool DisablePinchToZoomOnUse => true;

	public override EditResult MouseInputDown(float _px,
		float _py,
		int _buttonIndex,
		object _params = null)
	{
		// A second press while a line is in progress is ignored, as are presses reported with
		// index -1.
		if (-1 == _buttonIndex || m_BrushDown)
		{
			// Ignoring this input for now. Undecided how multiple inputs could work fairly in a line tool.
			return null;
		}

		m_BrushDown = true;
		m_Commit = false;
		m_CurrentBrush = m_editor.GetBrush(_buttonIndex);
		m_HalfBrushWidth = m_CurrentBrush.Width / 2;
		m_HalfBrushHeight = m_CurrentBrush.Height / 2;
		ipoint centredStartPos = new ipoint(
			(int)Math.Floor(_px) - m_HalfBrushWidth,
			(int)Math.Floor(_py) - m_HalfBrushHeight);
		m_EditRect = new irect(centredStartPos.x, centredStartPos.y, m_HalfBrushWidth, m_HalfBrushHeight, true);

		// The preview brush swaps the alpha of the brush, with a minimum alpha to help visibility
		Bitmap32 previewBitmap = new Bitmap32(m_CurrentBrush.Width, m_CurrentBrush.Height);
		Colour drawColour = new Colour(m_editor.GetDrawColour(_buttonIndex));
		// Preview alpha is one less than the draw colour's alpha, capped at 128 and floored at 0:
		// alpha 255 gives 128, 50 gives 49, and 0 gives 0.
		int previewAlpha = Math.Max(0, Math.Min(drawColour.alpha - 1, 128));

		previewBitmap.CopyFrom(m_CurrentBrush.Bitmap); // Copy RGB from Brush
		previewBitmap.SetAlpha(255, previewAlpha);
		previewBitmap.Invert(true);
		previewBitmap.SetAlpha(255, previewAlpha);
		previewBitmap.Invert(true);

		m_PreviewBrush = new BitmapBrush(m_CurrentBrush.Width, m_CurrentBrush.Height, previewBitmap.Data);

		m_editor.PreviewBegin();
		int width = m_editor.TargetImage.Width;
		int height = m_editor.TargetImage.Height;
		if (null == m_AlphaFrame || m_AlphaFrame.Width != width || m_AlphaFrame.Height != height)
		{
			m_AlphaFrame = new Bitmap8(width, height);
		}

		if (null == m_AlphaWritten || m_AlphaWritten.Width != width || m_AlphaWritten.Height != height)
		{
			m_AlphaWritten = new Bitmap8(width, height);
		}

		m_AlphaWritten.Clear();
		m_AlphaFrame.Clear();
		// The start point must be set before the immediate MouseInputOver call, which measures the
		// line from it.
		m_StartPos = new ipoint((int)Math.Floor(_px), (int)Math.Floor((double)_py));

		// Yep, just pretend we're dragging immediately.
		MouseInputOver(_px, _py);

		// After that first draw, the last position is reset to the start.
		m_LastPos = new ipoint(m_StartPos);
		OnBeginUse.Invoke(this);

		return null;
	}

	public override EditResult MouseInputOver(float _px, float _py, object _params = null)
	{
		if (m_BrushDown)
		{
			int px = (int)Math.Floor(_px);
			int py = (int)Math.Floor(_py);
			if (m_Commit || 0 < Math.Abs(px - m_LastPos.x) || 0 < Math.Abs(py - m_LastPos.y))
			{
				// Snap delta
				Vector2 delta = new Vector2(px - m_StartPos.x, py - m_StartPos.y);
				// Snapping first stretches the shorter axis to the longer one's length, which
				// makes a 45° line. It then pulls an axis back to the start if the original
				// movement on it was under half the new length, using integer halves. From start
				// (0,0), pointer (10,3) becomes (10,10), then 3 < 10/2 pulls y back to 0, giving
				// (10,0); pointer (8,6) becomes (8,8) and stays diagonal.
				if (m_Snap)
				{
					if (Math.Abs(delta.X) < Math.Abs(delta.Y))
					{
						px = (int)Math.Floor(m_StartPos.x + Math.Sign(delta.X) * Math.Abs(delta.Y));
					}
					else
					{
						py = (int)Math.Floor(m_StartPos.y + Math.Sign(delta.Y) * Math.Abs(delta.X));
					}

					if (Math.Abs(delta.X) < Math.Abs(px - m_StartPos.x) / 2)
					{
						px = m_StartPos.x;
					}

					if (Math.Abs(delta.Y) < Math.Abs(py - m_StartPos.y) / 2)
					{
						py = m_StartPos.y;
					}

					delta.X = px - m_StartPos.x;
					delta.Y = py - m_StartPos.y;
				}

				// Update preview
				int minX = Math.Min(px, m_StartPos.x);
				int minY = Math.Min(py, m_StartPos.y);
				int maxX = Math.Max(px, m_StartPos.x);
				int maxY = Math.Max(py, m_StartPos.y);

				// Bounding box of the line's end points, padded by half the brush on each side,
				// with one extra pixel on the max side.
				irect newEdit = new irect(
					minX - m_HalfBrushWidth,
					minY - m_HalfBrushHeight,
					maxX + m_HalfBrushWidth + 1,
					maxY + m_HalfBrushHeight + 1,
					false);

				m_EditRect = ImageUtils.MergeRects(newEdit, m_EditRect);

				m_editor.PreviewUpdateBegin();

				// Using a low alpha image as written for line so brush alpha takes affect per frame
				m_AlphaFrame?.ClearRegion(0, newEdit);

				// The line is drawn from the start every time, so the edit region becomes this
				// stroke's box if anything was drawn, or an empty rect if not.
				bool bDrawn = m_editor.PreviewImage.DrawLine(m_StartPos, new ipoint(px, py), m_CurrentBrush.Bitmap, m_AlphaFrame, m_editor.SelectionMask);
				m_EditRect = new irect();
				if (bDrawn)
				{
					m_EditRect = newEdit;
				}

				m_editor.PreviewUpdateEnd(m_EditRect);

				m_LastPos.x = px;
				m_LastPos.y = py;
			}
		}

		return null;
	}

	public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
	{
		if (-1 == _buttonIndex)
		{
			return null;
		}

		if (m_BrushDown)
		{
			// Ending the preview and committing both use the region of the last drawn line. Snap
			// is reset so the next stroke starts unsnapped.
			m_Commit = true;
			m_editor.PreviewEnd(true);
			m_editor.CommitBitmapEdit(m_EditRect);
			m_BrushDown = false;
			m_Snap = false;
		}

		// Invoked on any release whose index is not -1, even when no line was in progress.
		OnEndUse.Invoke(this);
		return null;
	}

	public override EditResult KeyboardInputDown(global::Core.CoreOS.Input.Key _key,
		global::Core.CoreOS.Input.Scancode _scancode,
		global::Core.CoreOS.Input.KeyModifiers _modifiers,
		bool _repeat,
		object _params = null)
	{
		// Snap can switch on only during a stroke. It switches off when a key release finds the
		// modifier no longer held, or on mouse release.
		if (SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Snap Tool Modifier") && m_BrushDown)
		{
			m_Snap = true;
		}

		return null;
	}

	public override EditResult KeyboardInputUp(global::Core.CoreOS.Input.Key _key,
		global::Core.CoreOS.Input.Scancode _scancode,
		object _params = null)
	{
		if (!SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Snap Tool Modifier"))
		{
			m_Snap = false;
		}
		return null;
	}
}
