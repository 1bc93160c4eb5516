using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using Colour = SolbeTec.Core.Utils.Colour;

namespace SolbeTec.Plugins.ImageEditor.Tools;

/// <summary>
/// Moves the current selection, or positions a pasted layer preview until it is committed or
/// discarded.
/// </summary>
[ImageTool(130, ImageToolAttribute.eCategory.TRANSFORM, "Pan")]
class PanTool : BaseTool
{
	public const string kPanCursor = "cursor_pan";
	public const string kDropCursor = "PointerGear";

	bool m_bInputDown;
	float m_timer;

	bool m_layerPasteMode;
	point m_grabPos;
	ipoint m_grabOffset;
	irect m_pasteImageRect;


	protected override string HotkeyName { get { return "Select Pan Tool"; } }

	public override string LocalisedName { get { return "ImageEditor_Tool_Pan"; } }

	public override string IconFile { get { return "icon_IE_pan.png"; } }

	public override string GetInfoMessage(ref string[] _retLocArgs)
	{
		return "ImageEditor_PanTool_Info";
	}

	public override string ToolCursor => "NEW_cursor_pan";
	public override bool StopAnimOnEdit => true;
	public override bool UsesBrush => false;
	public override bool DisablePinchToZoomOnUse => true;

	public override bool Activate(int _mode)
	{
		m_bInputDown = false;

		// User selected paste mode, so drop applied content and start fresh.
		if (m_layerPasteMode)
			EndLayerPaste(true, false);

		// Start a new layer paste
		if (_mode != 0)
		{
			// A null rectangle means no paste could begin, so paste mode stays off.
			m_pasteImageRect = m_editor.BeginLayerPastePreview();
			if (m_pasteImageRect != null)
				m_layerPasteMode = true;
		}

		return false;
	}

	public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
	{
		// Ignore middle mouse button
		if (-1 == _buttonIndex)
			return null;

		if (m_layerPasteMode)
		{
			// Clicking inside the paste records the grab point and the paste origin; clicking
			// outside commits the paste.
			if (m_pasteImageRect.Contains((int)_px, (int)_py))
			{
				m_grabPos = new point(_px, _py);
				m_grabOffset = new ipoint(m_pasteImageRect.x, m_pasteImageRect.y);
			}
			else
				EndLayerPaste(true);
		}
		else
		{
			m_editor.PickupSelection(_px, _py);
		}

		m_bInputDown = true;

		OnBeginUse.Invoke(this);

		return null;
	}

	public override EditResult MouseInputOver(float _px, float _py, object _params = null)
	{
		if (m_layerPasteMode)
		{
			// If we're dragging
			if (m_bInputDown)
			{
				// Null after a click outside commits the paste, so dragging does nothing.
				if (m_grabPos != null)
				{
					// New origin = origin at grab + cursor movement since the grab, e.g. an origin
					// at 10 grabbed at 50 and dragged to 58 moves to 18.
					float dx = _px - m_grabPos.x + m_grabOffset.x;
					float dy = _py - m_grabPos.y + m_grabOffset.y;

					m_editor.PanLayerPastePreview((int)dx, (int)dy);
				}
			}
			else
			{
				// Update cursor to reflect state
				bool contained = m_pasteImageRect.Contains((int)_px, (int)_py);
				m_editor.RequestCursor(contained ? ToolCursor : kDropCursor);
			}
		}
		else
		{
			// If we're dragging
			// For now we will make this tool pick up the layer if they right click anywhere, regardless of whether they're in the drag area.
			if (m_bInputDown)
			{
				m_editor.MoveSelection(_px, _py);
			}
		}
		return null;
	}
	
	public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
	{
		// Ignore middle mouse button
		if (-1 == _buttonIndex)
			return null;

		if (m_bInputDown)
		{
			m_bInputDown = false;
		}
		OnEndUse.Invoke(this);

		return null;
	}

	/// <summary>
	/// Reports an uncommitted paste so that callers can commit or discard it.
	/// </summary>
	public override bool CommitWaiting()
	{
		return m_layerPasteMode;
	}

	public override EditResult Deactivate(bool _writeChanges)
	{
		// Changes to a paste image (eg. switching tool with paste moved somewhere) wont commit if we are in paste mode and moving the content
		// and then switch tools (eg. deselect, fill, paint etc).
		if (_writeChanges)
			CommitChanges();
		else
			DiscardChanges();

		return null;
	}

	public override void CommitChanges()
	{
		if (m_layerPasteMode)
			EndLayerPaste(true);
	}

	public override void DiscardChanges()
	{
		if (m_layerPasteMode)
			EndLayerPaste(false);
	}

	private void EndLayerPaste(bool _apply, bool _switchTool = true)
	{
		// The state is cleared before the editor call so it cannot re-enter a paste that is
		// ending.
		m_layerPasteMode = false;
		m_grabPos = null;

		m_editor.EndPasteLayerPreview(_apply, _switchTool);
		m_editor.RequestCursor(ToolCursor);
	}

	public override void OnGuiRender(TimeSpan _deltatime, rect _contentArea, float _scale)
	{
		if (m_layerPasteMode)
		{
			irect r = m_pasteImageRect;

			// Set animation speed
			m_timer += (float)_deltatime.TotalSeconds;
			// Keeps the timer in [0, 1) so the animated texture offset never grows without bound.
			m_timer -= (float)Math.Floor(m_timer);

			DrawOutlineRect(r.left, r.top, r.right, r.bottom, _scale);
		}
	}

	private void DrawOutlineRect(float x0, float y0, float x1, float y1, float _scale)
	{
		float animOfs = m_timer * 2.0f;
		// The texture coordinate grows with the rectangle's size and the view scale, giving a dash
		// pattern tied to screen space that scrolls with the timer.
		float pixU = _scale * 0.05f;

		// Create a pixel occlusion pattern alternating in world space using the selection line texture.
		float cx0 = animOfs;
		float cy0 = animOfs;
		float cx1 = ((x1-x0) * pixU) + animOfs;
		float cy1 = ((y1-y0) * pixU) + animOfs;

		Colour col = Colour.White;
		PrimitiveBuilder<VertexFormatXYCUV> selectionLines = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.LineList, 8, "SelectRectTool::DrawLine")
			.SetTexture1(m_editor.SelectionLineTexture);

		selectionLines.AddXYCUV(x0, y0, col, cx0, 0);
		selectionLines.AddXYCUV(x1, y0, col, cx1, 0);
		selectionLines.AddXYCUV(x1, y0, col, cy0, 0);

		selectionLines.AddXYCUV(x1, y1, col, cy1, 0);
		selectionLines.AddXYCUV(x1, y1, col, cx1, 0);
		selectionLines.AddXYCUV(x0, y1, col, cx0, cx1);
		selectionLines.AddXYCUV(x0, y1, col, cy1, 0);

		selectionLines.AddXYCUV(x0, y0, col, cy0, 0);

		selectionLines.End();
	}
}
