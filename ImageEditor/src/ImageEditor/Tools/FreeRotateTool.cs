/*
 * Rotates the editor's current brush by a free angle. Activate builds a brush from the selection
 * and keeps an unrotated copy in m_baseBrushBitmap. Every angle change re-rotates from that copy,
 * whether it comes from the settings slider or from a horizontal mouse drag handled in OnRender.
 * Brushes over 512×512 pixels show a textured-quad preview, and their real rotation waits for a
 * timer counted down in OnGuiRender. m_bIgnoreBrushChange stops the tool's own SetBrush calls from
 * resetting the base through OnBrushUpdated. Deactivate bakes a trimmed result and adds it as a
 * custom brush.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.ImageEditor.Tools;

[ImageTool(100, ImageToolAttribute.eCategory.TRANSFORM)]
public class FreeRotateTool : BaseTool
{
	protected override string HotkeyName => "Select Free Rotate Tool";

	public override string LocalisedName => "ImageEditor_Tool_Rotate";

	public override string LocalisedToolTip => "ImageEditor_Tool_Rotate";

	public override string IconFile => "icon_IE_rotate.png";

	public override string GetInfoMessage(ref string[] _retLocArgs)
	{
		return "ImageEditor_FreeRotateTool_Info";
	}

	public override string ToolCursor => "rotate_cursor";

	public override bool ReadOnlyTool => true;

	public override bool UsesBrush => false;

	public override bool ShowBrushCursor => false;

	public override bool DisablePinchToZoomOnUse => true;

	/// <summary>
	/// Unrotated source that every rotation is computed from; it is null between Deactivate and the
	/// next Activate, which is how Activate knows to rebuild it.
	/// </summary>
	private Bitmap32 m_baseBrushBitmap;

	/// <summary>
	/// Texture copy of the base bitmap, created only for big brushes and used only by DrawPreview;
	/// it is disposed whenever the base is replaced or cleared.
	/// </summary>
	private TextureRef m_baseBrushTex;

	private bool m_bMouseDown;

	private ipoint m_lastPos;

	/// <summary>
	/// Current angle in degrees, folded toward 0..360 by SetRotation.
	/// </summary>
	private float m_rotation;

	/// <summary>
	/// Pixels of horizontal drag gathered while snapping; at ±45 the snapped angle moves one more
	/// 45° step and this goes back to 0.
	/// </summary>
	private int m_rotStep;

	private Slider m_rotSlider;

	private CheckBox m_interpCheck;

	private bool m_bBigBrush;

	private bool m_bShowPreview;

	/// <summary>
	/// Milliseconds left before a deferred big-brush rotation is generated; counted down in
	/// OnGuiRender.
	/// </summary>
	private int m_updateTimer;

	/// <summary>
	/// A brush is big when its pixel count exceeds 512*512 = 262144: for example 600×500 = 300000
	/// is big, while 512×512 is not.
	/// </summary>
	private static int kBigBrushSize = 512;

	private const int kPreviewUpdateDelay = 500;

	private bool m_bActive;

	private bool m_bIgnoreBrushChange;

	private static bool ms_bInterpolate = true;

	private static bool ms_bDrawDarkBG = true;

	private static bool ms_bDrawBrushOutline = true;

	private static bool ms_bDrawBrushBounds = true;

	/// <summary>
	/// Degrees per pixel of horizontal drag without snapping, so a 10-pixel drag turns the brush
	/// 5°.
	/// </summary>
	private static float ms_RotateStep = 0.5f;

	public override bool OneShotActivate()
	{
		return false;
	}

	/// <summary>
	/// The base is rebuilt from the selection only when none is held. SetRotation(0) returns early
	/// if the angle is already 0, so it only clears a leftover angle, and it then writes to
	/// m_rotSlider, which GetSettingsGadget must already have created.
	/// </summary>
	public override bool Activate(int _splitMode)
	{
		m_bActive = true;

		if (m_baseBrushBitmap == null)
		{
			m_editor.MakeBrushFromSelection();

			CopyBaseBrush(_bTrim: false);
		}

		SetRotation(0.0f);
		return false;
	}

	/// <summary>
	/// Snapshots the editor brush as the new base. The old texture is disposed before the big-brush
	/// test, and the preview flag is cleared because a fresh base has no pending rotation.
	/// </summary>
	private void CopyBaseBrush(bool _bTrim)
	{
		m_baseBrushBitmap = m_editor.GetBrush(-1).Bitmap;

		if (_bTrim)
		{
			m_baseBrushBitmap = m_baseBrushBitmap.TrimBitmap();
		}

		if (m_baseBrushTex != null)
		{
			m_baseBrushTex.Dispose();
			m_baseBrushTex = null;
		}

		m_bBigBrush = m_baseBrushBitmap.Width * m_baseBrushBitmap.Height > kBigBrushSize * kBigBrushSize;
		m_bShowPreview = false;

		if (m_bBigBrush)
		{
			// Big brushes get a texture of the unrotated base, so DrawPreview can draw a rotated
			// quad without rotating pixels each frame.
			ImageRef image = new ImageRef(m_baseBrushBitmap.Width, m_baseBrushBitmap.Height, m_baseBrushBitmap.Data);
			m_baseBrushTex = TextureManager.Create(image);
		}
	}

	/// <summary>
	/// Bakes the final angle with trimming, stores it through AddCustomBrush, then clears the base
	/// so the next Activate starts from the selection again. The m_bActive guard makes a second
	/// call do nothing.
	/// </summary>
	public override EditResult Deactivate(bool _writeChanges)
	{
		if (m_bActive)
		{
			m_bActive = false;

			GenerateRotatedBrush(true);

			m_editor.AddCustomBrush();

			// clear

			m_baseBrushBitmap = null;

			if (m_baseBrushTex != null)
			{
				m_baseBrushTex.Dispose();
				m_baseBrushTex = null;
			}
		}

		return null;
	}

	/// <summary>
	/// The equality test runs before wrapping, so if setting the slider raises its change event,
	/// the resulting call sees an equal value and returns at once. Wrapping adds or subtracts a
	/// single 360, so -10 becomes 350 and 370 becomes 10. Big brushes only arm the timer, while
	/// small ones re-rotate immediately.
	/// </summary>
	private void SetRotation(float _rotation)
	{
		if (_rotation == m_rotation)
		{
			return;
		}

		m_rotation = _rotation;

		if (m_rotation < 0.0f)
		{
			m_rotation += 360.0f;
		}
		else if (m_rotation > 360.0f)
		{
			m_rotation -= 360.0f;
		}

		if (m_bBigBrush)
		{
			// show rough for a while before displaying the result
			m_updateTimer = kPreviewUpdateDelay;
			m_bShowPreview = true;
		}
		else
		{
			GenerateRotatedBrush();
		}

		// sync ui

		m_rotSlider.SliderValue = m_rotation;
	}

	/// <summary>
	/// Interpolation is a static setting shared by all instances and kept across activations; the
	/// brush is regenerated only on a real change.
	/// </summary>
	private void SetInterpolated(bool _bInterpolate)
	{
		if (ms_bInterpolate != _bInterpolate)
		{
			ms_bInterpolate = _bInterpolate;
			GenerateRotatedBrush();
		}
	}

	// re-rotates based on the current brush (will be the original if the brush hasn't changed)
	private void GenerateRotatedBrush(bool _bTrim = false)
	{
		// Set before SetBrush so that any OnBrushUpdated it triggers does not take the tool's own
		// output as a new external brush and reset the base.
		m_bIgnoreBrushChange = true;

		Bitmap32 rotated = Bitmap32.FreeRotate(m_baseBrushBitmap, m_rotation, ms_bInterpolate);

		if (_bTrim)
		{
			rotated = rotated.TrimBitmap();
		}

		m_editor.SetBrush(new BitmapBrush(rotated), false);

		// The real result now exists, so OnViewRender goes back to drawing the brush texture
		// instead of the preview quad.
		m_bShowPreview = false;
		m_bIgnoreBrushChange = false;
	}

	// brush was updated externally (eg. pasted, or selected from brush library)
	// so reset our rotation tab
	public override void OnBrushUpdated()
	{
		// Brushes that arrive from outside are trimmed on capture, unlike the untrimmed brush
		// taken in Activate.
		if (!m_bIgnoreBrushChange && m_bActive)
		{
			CopyBaseBrush(_bTrim: true);
			SetRotation(0.0f);
		}
	}

	/// <summary>
	/// The first element of the created layout becomes the panel. The slider and checkbox found in
	/// it are kept, and SetRotation needs the slider to sync its value.
	/// </summary>
	public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
	{
		GUIBase settings = _modulePackage.WindowManager.CreateLayout("Tool_Settings_FreeRotateTool")[0] as GUIBase;

		m_rotSlider = settings.FindGadget<Slider>("rotation_slider");
		m_rotSlider.SliderValue = 0.0f;

		m_interpCheck = settings.FindGadget<CheckBox>("interpolate_checkbox");
		m_interpCheck.Checked = ms_bInterpolate;

		m_interpCheck.OnUpdated.DoEveryTime((_checked) =>
		{
			SetInterpolated(_checked);
		});

		m_rotSlider.OnSliderValueChanged.DoEveryTime((_newVal) =>
		{
			SetRotation(_newVal);
		});

		return settings;
	}

	/// <summary>
	/// Only the first button starts a drag. The position is taken from the integer window mouse
	/// coordinates rather than _px/_py, because OnRender compares against those.
	/// </summary>
	public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
	{
		if (_buttonIndex != 0)
		{
			return null;
		}

		m_bMouseDown = true;
		m_lastPos = new ipoint(IDE.WindowManager.MouseX, IDE.WindowManager.MouseY);
		OnBeginUse.Invoke(this);
		return null;
	}

	public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
	{
		if (_buttonIndex != 0)
		{
			return null;
		}

		m_bMouseDown = false;
		OnEndUse.Invoke(this);
		return null;
	}

	public override EditResult KeyboardInputUp(Key _key, Scancode _scancode, object _params = null)
	{
		// Escape and both Enter keys leave the tool by switching to the default tool.
		if (_key == Key.Escape || _key == Key.Enter || _key == Key.NumPadEnter)
		{
			m_editor.SelectDefaultTool();
		}
		return null;
	}

	public override void OnGuiRender(TimeSpan _deltatime, rect _contentArea, float _scale)
	{
		// Counts down by the millisecond component of each frame's time; when it crosses zero the
		// deferred rotation runs, which also turns the preview off.
		if (m_updateTimer > 0)
		{
			m_updateTimer -= _deltatime.Milliseconds;

			if (m_updateTimer <= 0)
			{
				GenerateRotatedBrush();
			}
		}
	}

	/// <summary>
	/// Draws the brush centred in the content area. rDst is the axis-aligned box of the rotated
	/// brush: the real texture's size once generated, or while a rotation is pending, a box
	/// computed from the base size and the angle.
	/// </summary>
	public override void OnViewRender(TimeSpan _deltatime, rect _contentArea, float _viewScale)
	{
		// find centre of screen

		point centre = new point((_contentArea.left + _contentArea.right) * 0.5f, (_contentArea.top + _contentArea.bottom) * 0.5f);

		GetRotatedBrushPoints(centre, m_rotation, out var p0, out var p1, out var p2, out var p3, _viewScale);

		TextureRef brushTexture = m_editor.GetBrushTexture();
		rect rDst;

		if (!m_bShowPreview)
		{
			float dstW = brushTexture.width * _viewScale;
			float dstH = brushTexture.height * _viewScale;
			rDst = new rect(centre.x - dstW * 0.5f, centre.y - dstH * 0.5f, dstW, dstH, true);
		}
		else
		{
			int width = m_baseBrushBitmap.Width;
			int height = m_baseBrushBitmap.Height;
			double theta = m_rotation * (Math.PI / 180.0);

			double sinA = Math.Sin(theta);
			double cosA = Math.Cos(theta);
			// Bounding box of a rotated w×h rectangle, where the -0.001 keeps float noise from
			// rounding exact sizes up. For example 100×50 at 90° gives 50×100, and 100×100 at 45°
			// gives ceil(141.42) = 142 each way.
			float actualW = (float)Math.Ceiling(Math.Abs(cosA * width) + Math.Abs(sinA * height) - 0.001);
			float actualH = (float)Math.Ceiling(Math.Abs(sinA * width) + Math.Abs(cosA * height) - 0.001);

			actualW *= _viewScale;
			actualH *= _viewScale;

			rDst = new rect(centre.x - actualW * 0.5f, centre.y - actualH * 0.5f, actualW, actualH, true);
		}

		if (ms_bDrawDarkBG)
		{
			// dark box behind the rotated brush
			Colour darkCol = new Colour(0x80000000);
			Scene.DrawQuad(rDst.x, rDst.y, rDst.w, rDst.h, darkCol);
		}

		// actual texture being modified
		if (!m_bShowPreview)
		{
			rect rSrc = new rect(0, 0, brushTexture.width, brushTexture.height);

			Scene.DrawTexturedQuadRegion(brushTexture, rDst, rSrc);
		}
		else
		{
			// While a rotation is pending, the base texture is drawn as a rotated quad instead.
			DrawPreview(centre, m_rotation, _viewScale);
		}

		if (ms_bDrawBrushBounds)
		{
			// bounds in green
			Scene.DrawBox(rDst.x, rDst.y, rDst.w, rDst.h, Colour.Green, null, 1f);
		}

		if (ms_bDrawBrushOutline)
		{
			DrawBrushOutline(centre, _viewScale);
		}
	}

	public override void OnRender(rect _contentArea)
	{
		// Drag rotation is applied here on each render while the first button is held.
		if (!m_bMouseDown)
			return;

		// @HACK: we want the more 'integer' mouse positions as we lose a lot of precision when zoomed in in a big editor image, but the coords come over as floats to us.
		//	that wouldn't matter a lot, except for hold-down rotating. So the rotation is done in terms of ints...slight hack...
		int mx = IDE.WindowManager.MouseX;
		int my = IDE.WindowManager.MouseY;

		// Only horizontal movement rotates; y is stored but not used.
		int dx = mx - m_lastPos.x;

		m_lastPos.x = mx;
		m_lastPos.y = my;

		if (dx != 0)
		{
			// With the snap modifier held, the angle first rounds to a multiple of 45 in the drag
			// direction, then moves one more 45 once 45 pixels of drag have built up. For example,
			// at 30° a 5-pixel drag right gives ceil(30/45)*45 = 45, and the angle stays at 45
			// until m_rotStep reaches 45, then goes to 90.
			if (SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Snap Tool Modifier"))
			{
				m_rotStep += dx;

				// 'current' rotation value is forcibly not snapped to multiples of 45 by the function above

				float idx = m_rotation / 45.0f;

				int curVal = dx < 0 ? (int)Math.Floor(idx) * 45 : (int)Math.Ceiling(idx) * 45;

				// when dragging, we'll go to the point at maximum 45 from the last snapped value

				if (m_rotStep >= 45)
				{
					curVal += 45;
					m_rotStep = 0;
				}
				else if (m_rotStep <= -45)
				{
					curVal -= 45;
					m_rotStep = 0;
				}

				SetRotation(curVal);
			}
			else
			{
				// Leaving snap mode drops any drag gathered for snapping.
				m_rotStep = 0;
				SetRotation(m_rotation + dx * ms_RotateStep);
			}
		}
	}

	// rough approx
	private void GetRotatedBrushPoints(point _centre, float _rotDegrees, out point p0, out point p1, out point p2, out point p3, float _scale = 1f)
	{
		// Corners of the base brush rectangle rotated about _centre. u runs along the rotated
		// width and v along the rotated height, both scaled by _scale. p0 is the centre minus half
		// of each, and p1, p2, p3 follow round the rectangle so that consecutive points share an
		// edge.
		double theta = _rotDegrees * (Math.PI / 180.0);
		float cosA = (float)Math.Cos(theta);
		float sinA = (float)Math.Sin(theta);

		float brushWidth = m_baseBrushBitmap.Width * _scale;
		float brushHeight = m_baseBrushBitmap.Height * _scale;

		point u = new point(cosA * brushWidth, sinA * brushWidth);
		point v = new point(-sinA * brushHeight, cosA * brushHeight);

		point centre = new point(_centre.x, _centre.y);

		p0 = centre - u * 0.5f - v * 0.5f;
		p1 = p0 + u;
		p2 = p1 + v;
		p3 = p0 + v;
	}

	// renders an approximated rotation of the brush as a textured quad while the real rotation is pending

	private void DrawPreview(point _centre, float _rotDegrees, float _scale = 1f)
	{
		// Maps the whole base texture (UV 0..1) onto the rotated corners as two triangles,
		// p0-p1-p2 and p2-p3-p0. m_baseBrushTex exists only for big brushes, which are the only
		// ones that set the preview flag.
		GetRotatedBrushPoints(_centre, _rotDegrees, out point p0, out point p1, out point p2, out point p3, _scale);

		Colour col = Colour.White;

		float tx0 = 0.0f;
		float tx1 = 1.0f;

		float ty0 = 0.0f;
		float ty1 = 1.0f;

		var prim = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 2 * 3, "EditImage:DrawBrush").SetTexture1(m_baseBrushTex);

		prim.AddXYCUV(p0.x, p0.y, col, tx0, ty0);

		prim.AddXYCUV(p1.x, p1.y, col, tx1, ty0);

		prim.AddXYCUV(p2.x, p2.y, col, tx1, ty1);

		prim.AddXYCUV(p2.x, p2.y, col, tx1, ty1);

		prim.AddXYCUV(p3.x, p3.y, col, tx0, ty1);

		prim.AddXYCUV(p0.x, p0.y, col, tx0, ty0);

		prim.End();
	}

	/// <summary>
	/// Draws the four edges of the rotated base rectangle as a line list of 8 vertices, two per
	/// edge, in half-transparent red.
	/// </summary>
	private void DrawBrushOutline(point _centre, float _scale)
	{
		GetRotatedBrushPoints(_centre, m_rotation, out point p0, out point p1, out point p2, out point p3, _scale);

		Colour col = new Colour(1f, 0f, 0f, 0.5f);

		var prim = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 8, "RotateTool::DrawBrushBounds");

		prim.AddXYC(p0.x, p0.y, col);
		prim.AddXYC(p1.x, p1.y, col);

		prim.AddXYC(p1.x, p1.y, col);
		prim.AddXYC(p2.x, p2.y, col);

		prim.AddXYC(p2.x, p2.y, col);
		prim.AddXYC(p3.x, p3.y, col);

		prim.AddXYC(p3.x, p3.y, col);
		prim.AddXYC(p0.x, p0.y, col);

		prim.End();
	}
}
