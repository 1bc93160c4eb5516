/*
 * Flood-fills the target images from the pressed pixel when the button is released. The fill uses
 * the button's draw colour or, while the tile-with-brush shortcut (ALT by default) is held at
 * release, tiles that button's brush. A press only records the start point and fill source.
 * Release runs the fill on every target image, merges their regions and commits them. Tolerance
 * comes from the settings slider, scaled to 0..255.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Resources;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
  [FrameBasedInputDefault("ALT", "FillToolTileWithBrush", "Image Editor", "")]
	[ImageTool(20, ImageToolAttribute.eCategory.DRAW)]
	public class FillTool : BaseTool
	{
    private const string FillToolTileWithBrush = "FillToolTileWithBrush";

    private bool m_BrushFill = true;
    private ipoint m_StartPos;
		private Colour m_FillColour;
		private Bitmap32 m_FillBrush;
    
    private int m_Tolerance;
    private bool m_bColourOnly;
    private bool m_ButtonDown;
   
		public override ToolKeybinding[] DefaultKeyBindings
		{
			get { return MakeKeyBinding("F"); }
		}

		public override string LocalisedName
		{
			get { return "ImageEditor_Tool_Fill"; }
		}

		public override string IconFile
		{
			get { return "icon_IE_fill.png"; }
		}

		public override string GetInfoMessage(ref string[] _retLocArgs)
		{
      _retLocArgs = new string[] { KeyboardShortcutManager.GetShortcut(FillToolTileWithBrush) };
			return "ImageEditor_FillTool_Info";
		}

		public override string ToolCursor
		{
			get { return "NEW_fill"; }
		}

		public override bool UsesBrush
		{
			get { return false; }
		}

		// Fill Tool specific settings
		public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
		{
			return CreateSettingsPanel(_modulePackage);
		}

		/// <summary>
		/// The slider shows percent while m_Tolerance holds 0..255. 0.39215687 is 100/255, so a
		/// stored 255 shows as 100, and a slider value of 50 stores (int)(255*0.5) = 127.
		/// </summary>
		private GUIBase CreateSettingsPanel(ModulePackage _package)
		{
			GUIBase pnl = _package.WindowManager.CreateLayout("Tool_Settings_FillTool")[0] as GUIBase;
			
			Slider tolerance = pnl.FindGadget<Slider>("tolerance_slider", true);
			tolerance.SliderValue = m_Tolerance * 0.39215687f; // counter any action on load
			tolerance.OnSliderValueChanged += delegate(float _newVal)
			{
				m_Tolerance = (int)(255 * (_newVal * 0.01));
			};

			return pnl;
		}

		public override bool Activate(int _mode)
		{
			m_BrushFill = false;
			return false;
		}

		public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null) 
		{
			// Presses with button index -1, and presses while a fill is already pending, are
			// ignored.
			if (-1 == _buttonIndex || m_ButtonDown)
			{
				return null;
			}

			int px = (int)Math.Floor(_px);
			int py = (int)Math.Floor(_py);
			// A press outside the image is rejected without arming the fill.
			if( 0 > py || m_editor.TargetImage.Height <= py ||
			    0 > px || m_editor.TargetImage.Width <= px )
			{
				return null;
			}
			
			m_ButtonDown = true;

			m_StartPos = new ipoint(px, py);
			// Only buttons 0 and 1 choose the fill source; other buttons reuse whatever the last
			// such press set.
			if (0 == _buttonIndex || 1 == _buttonIndex)
			{
				m_FillColour = new Colour(m_editor.GetDrawColour(_buttonIndex));
				m_FillBrush = m_editor.GetBrush(_buttonIndex).Bitmap;
			}

			return null;
		}

		public override EditResult MouseInputMove(float _px, float _py, object _params = null)
		{
			return null;
		}


    /// <summary>
    /// The shortcut is sampled at release, so it only needs to be held when the button comes up.
    /// </summary>
    private void CheckBrushFillKeys()
    {
      if (KeyboardShortcutManager.IsActionDown(m_editor, FillToolTileWithBrush))
      {
        m_BrushFill = true;
        return;
      }
      
      m_BrushFill = false;
    }

		public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
		{
			if (-1 == _buttonIndex)
			{
				return null;
			}

			int px = (int)Math.Floor(_px);
			int py = (int)Math.Floor(_py);
			// A release outside the image cancels the pending fill.
			if( 0 > py || m_editor.TargetImage.Height <= py ||
			    0 > px || m_editor.TargetImage.Width <= px )
			{
				m_ButtonDown = false;
				return null;
			}
      
      CheckBrushFillKeys();
			irect regionToCommit = null;
			if (m_ButtonDown)
			{
				var tolerance = new Bitmap32.ToleranceSettings(m_Tolerance, m_bColourOnly);

        m_ButtonDown = false;
        irect region = new irect();
        // With a selection active, a release outside it cancels the fill, although the fill itself
        // starts from the press point m_StartPos. m_ButtonDown is already cleared, so the next
        // press starts afresh.
        if (m_editor.SelectionMask != null && !m_editor.PointInSelection(px, py))
        {
          return null;
        }

        foreach (var image in m_editor.TargetImages)
        {
          if (m_BrushFill)
          {
            region = image.BrushFill(m_StartPos, m_FillBrush, tolerance,
            m_editor.SelectionMask != null, m_editor.SelectionMask);
          }
          else
          {
            region = image.ColourFill(m_StartPos, m_FillColour, tolerance,
            m_editor.SelectionMask != null, m_editor.SelectionMask);
          }
          // Regions from all target images are merged, so one commit covers every changed image.
          if ( regionToCommit == null)
            regionToCommit = region;
          else
            regionToCommit = ImageUtils.MergeRects(region , regionToCommit);
        }

        m_editor.CommitBitmapEdit(regionToCommit);
      }

			// A missing or empty region yields no EditResult.
			if (regionToCommit != null && regionToCommit.w > 0 && regionToCommit.h > 0)
			{
				return new EditResult(regionToCommit);
			}
			return null;
		}
	}


	/// <summary>
	/// Stores a canvas position and button state, set only by its constructor.
	/// </summary>
	class InputParams
	{
		private int CanvasX;
		private int CanvasY;
		private eMouseButtons MouseButtons;

		public InputParams(int _px, int _py, eMouseButtons _buttons)
		{
			CanvasX = _px;
			CanvasY = _py;
			MouseButtons = _buttons;
		}
	}
}
