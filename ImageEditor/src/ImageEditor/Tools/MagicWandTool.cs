/*
 * Builds a selection mask from the pixels whose colour is close to the clicked pixel, then
 * replaces, adds to or subtracts from the editor's selection according to the current selection
 * mode. A press records the target point and computes the selection at once, while later changes
 * to tolerance, colour-only or contiguous settings re-run the calculation from that same point. In
 * Replace mode, pressing inside the existing selection drags it instead. The contiguous setting,
 * inverted while Shift is held, picks a flood fill from the point or a match across the whole
 * image.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools;

[ImageTool(85, ImageToolAttribute.eCategory.SELECTION)]
class MagicWandTool : BaseTool
{   
	bool m_Contiguous = true; // true by default

	/// <summary>
	/// Stored on a 0..255 scale by the slider and compared per channel through squared differences
	/// in CalculateSelection.
	/// </summary>
	int m_tolerance;
	bool m_bColourOnly;


	/// <summary>
	/// Pixel the selection is computed from; null when there is no valid click, which turns
	/// UpdateSelection into a no-op.
	/// </summary>
	ipoint m_targetPt;


	eImageSelectionMode m_selectionMode;
	/// <summary>
	/// Copy of the selection as it was before the click in Add or Subtract mode, so option changes
	/// can rebuild the result from it instead of compounding on the already-modified mask.
	/// </summary>
	Bitmap8 m_initialMask;
	
	/// <summary>
	/// Chosen while hovering with no button down, so it stays fixed for the whole press.
	/// </summary>
	bool m_bPanMode;
	bool m_bInputDown;

	protected override string HotkeyName { get { return "Select Magic Wand Tool"; } }

	public override string LocalisedName { get { return "ImageEditor_Tool_MagicWand"; } }

	public override string IconFile { get { return "icon_IE_wand.png"; } }

	public override string GetInfoMessage(ref string[] _retLocArgs)
	{
		var snapHotkey = KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Add Selection");
		var equalitySign = KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Remove Selection");
		_retLocArgs = new string[] { snapHotkey?.Caption ?? string.Empty, equalitySign?.Caption ?? string.Empty};
		return "ImageEditor_MagicWand_Info";
	}

	public override string ToolCursor => "NEW_wand";
	public override bool UsesBrush => false;
	public override bool ReadOnlyTool => true;
	public override bool DisablePinchToZoomOnUse => true;

	public override EditResult Deactivate(bool _writeChanges)
	{
		// Clearing both fields stops slider or checkbox changes from recomputing a selection once
		// the tool is no longer active.
		m_targetPt = null;
		m_initialMask = null;
		return null;
	}

	public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
	{
		if (-1 == _buttonIndex)
			return null;

		int x = (int)Math.Floor(_px);
		int y = (int)Math.Floor(_py);

		m_selectionMode = ToolUtils.GetSelectionMode();

		m_targetPt = new ipoint(x, y);

		bool hidden = m_editor.TargetLayerHidden;

		// A hidden layer or a point outside the image aborts the press without setting
		// m_bInputDown, so the matching release only raises OnEndUse.
		if (hidden || !m_editor.TargetImage.PointInBounds(m_targetPt))
		{
			if (hidden)
				m_editor.ShowInfoAlert("ImageEditor_Warning_LayerHidden");

			m_targetPt = null;
			return null;
		}

		m_bInputDown = true;

		if (m_bPanMode)
		{
			m_editor.PickupSelection(_px, _py);
		}
		else
		{
			// Replace starts from a blank mask; Add and Subtract start from the current selection.
			bool bRequestBlank = (m_selectionMode == eImageSelectionMode.Replace);

			Bitmap8 mask = m_editor.RequestSelectionMask(bRequestBlank);

			if (!bRequestBlank)
				m_initialMask = mask.Clone();
			else
				m_initialMask = null;

			CalculateSelection(mask, true);
		}
		OnBeginUse.Invoke(this);

		return null;
	}

	public override EditResult MouseInputOver(float _px, float _py, object _params = null)
	{
		// While pressed, only a drag that began in pan mode moves the selection; otherwise the
		// hover position decides pan mode, true only in Replace mode with the pointer inside the
		// selection.
		if (m_bInputDown)
		{
			if (m_bPanMode)
				m_editor.MoveSelection(_px, _py);
		}
		else
			m_bPanMode = eImageSelectionMode.Replace == ToolUtils.GetSelectionMode() && m_editor.PointInSelection((int)Math.Floor(_px), (int)Math.Floor(_py));

		m_editor.RequestCursor(m_bPanMode ? "cursor_pan" : ToolCursor);

		return null;
	}

	public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
	{
		if (-1 == _buttonIndex)
			return null;

		m_bInputDown = false;

		OnEndUse.Invoke(this);

		return null;
	}

	#region Options

	public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
	{
		return CreateSettingsPanel(_modulePackage);
	}

	// Create and initialise our container gadget.
	GUIBase CreateSettingsPanel(ModulePackage _package)
	{
		GUIBase gadget = _package.WindowManager.CreateLayout("Tool_Settings_MagicWand")[0] as GUIBase;

		Slider toleranceSlider = gadget.FindGadget<Slider>("tolerance_slider");
		CheckBox colourOnlyCheck = gadget.FindGadget<CheckBox>("colour_only_check");
		CheckBox contiguousmodeCheck = gadget.FindGadget<CheckBox>("contiguous_check");

		// Converts 0..255 back to the slider's 0..100 scale, e.g. 127 shows as about 49.8.
		toleranceSlider.SliderValue = m_tolerance * (100f / 255f);
		colourOnlyCheck.Checked = m_bColourOnly;

		// Event listeners
		toleranceSlider.OnSliderValueChanged.DoEveryTime((_newVal) =>
		{
			// Slider value 50 gives 255 * 0.5 = 127.5, truncated to 127.
			m_tolerance = (int) (255 * (_newVal * 0.01));
			UpdateSelection();
		});

		colourOnlyCheck.OnValueChanged.DoEveryTime((_bChecked) =>
		{
			m_bColourOnly = colourOnlyCheck.Checked;
			UpdateSelection();
		});
		contiguousmodeCheck.OnValueChanged.DoEveryTime((_bChecked) =>
		{    // added to toggle contiguous 
			m_Contiguous = contiguousmodeCheck.Checked;
			UpdateSelection();
		});

		contiguousmodeCheck.SetChecked(m_Contiguous);

		return gadget;
	}

	bool CheckBrushFillKeys()
	{
		bool retBool = false;
		if (GUI.KeyboardManager.IsKeyDown(Key.LeftShift) || GUI.KeyboardManager.IsKeyDown(Key.RightShift))
		{
			retBool = true;
		}
		return retBool;
	}

	#endregion

	unsafe void CalculateSelection(Bitmap8 _targetMask, bool _bRecordHistory)
	{
		Bitmap32 colourSourceBitmap = m_editor.TargetImage;
		if (colourSourceBitmap == null)
			return;

		// Holding Shift inverts the contiguous setting: contiguous on means no flood fill, off
		// means flood fill.
		bool bFloodFill = CheckBrushFillKeys();
		if(bFloodFill)
		{
			// if contiguous is true then a bucket tool fill is used
			// otherwise it works like a normal magic wand 
			// so if shift key down use opposite of contiguous
			if (m_Contiguous)              // magic wand contiguous mode on and shift down
			{
				bFloodFill = false;          // set so does magic wand contiguous mode
			}
			else                           // magic wand contiguous mode is off and shift down
			{                            
				bFloodFill = true;           // set so does bucket filling mode
			}
		}
		else
		{
			bFloodFill = m_Contiguous;         // get value for contiguous from settings
		}
		irect fillReg = new irect(0, 0, colourSourceBitmap.Width, colourSourceBitmap.Height);
		Bitmap32.ToleranceSettings fillCol = new(m_tolerance, m_bColourOnly);
		Bitmap8 magicMask;
		// Non-contiguous path: every pixel of the image is tested against the target colour, so
		// matches need not touch the clicked point.
		if (bFloodFill == false)                            // can work either mode dependinging on above setting
		{
			magicMask = new Bitmap8(colourSourceBitmap.Width, colourSourceBitmap.Height);
			
			// Squaring the tolerance lets the squared distances be compared without a square root.
			int tol = m_tolerance * m_tolerance;
			int minX = 1000000000, minY = 1000000000;
			int maxX = -1000000000, maxY = -1000000000;

			fixed (uint* Src = m_editor.TargetImage.Data)
			fixed (byte* Dest = magicMask.Data)
			{
				// Channels are read with red in the lowest byte and alpha in the highest.
				uint target = Src[m_targetPt.x + m_targetPt.y * colourSourceBitmap.Width];

				int targetR = ((int)target >> 0) & 0xff;
				int targetG = ((int)target >> 8) & 0xff;
				int targetB = ((int)target >> 16) & 0xff;
				int targetA = ((int)target >> 24) & 0xff;

				for (int iy = 0; iy < colourSourceBitmap.Height; iy++)
				{
					int rowOffset = iy * colourSourceBitmap.Width;
					for (int ix = 0; ix < colourSourceBitmap.Width; ix++)
					{
						int i = rowOffset + ix;

						uint px = Src[i];

						int pxA = ((int)px >> 24) & 0xff;
						uint check = px & 0x00ffffff;

						int difR = (((int)check >> 0) & 0xff) - targetR;
						int difG = (((int)check >> 8) & 0xff) - targetG;
						int difB = (((int)check >> 16) & 0xff) - targetB;

						int dif = difR * difR + difG * difG + difB * difB;

						int difA = (pxA - targetA) * (pxA - targetA);

						// Colour-only mode zeroes the alpha difference so transparency never
						// blocks a match.
						if (m_bColourOnly)
							difA = 0;

						// With tolerance 10 (tol 100), a pixel off by 5 in each of R, G and B
						// gives 75 and is selected; off by 6 gives 108 and is not.
						if (dif <= tol && difA <= tol)
						{
							minX = Math.Min(minX, ix);
							maxX = Math.Max(maxX, ix);
							minY = Math.Min(minY, iy);
							maxY = Math.Max(maxY, iy);

							Dest[i] = 0xff;
						}
					}
				}
			}
		}
		else
		{
			// Contiguous path: the bitmap's own fill-mask routine grows the region out from the
			// target point using the same tolerance settings.
			magicMask = colourSourceBitmap.GetFillMask(fillReg, m_targetPt, fillCol); 
		}

		switch (m_selectionMode)
		{
			case eImageSelectionMode.Replace:
				_targetMask.CopyRegion(magicMask);
				break;

			case eImageSelectionMode.Add:
				_targetMask.AddMask(magicMask);
				break;

			case eImageSelectionMode.Subtract:
				_targetMask.SubtractMask(magicMask);
				break;
		}

		// The whole image rectangle is reported as changed, whichever path built the mask.
		m_editor.UpdateSelectionMask(fillReg, _bRecordHistory);
	}

	void UpdateSelection()
	{
		// Needs both a previous click and an existing selection region before recalculating.
		if (m_targetPt != null && m_editor.SelectionMaskRegion != null)
		{
			Bitmap8 mask = m_editor.RequestSelectionMask(true);

			// Add and Subtract rebuild from the pre-click selection; Replace keeps the blank mask.
			// History is not recorded for these recalculations.
			if (m_initialMask != null && m_selectionMode != eImageSelectionMode.Replace)
				mask.CopyRegion(m_initialMask);

			CalculateSelection(mask, false);
		}
	}
}
