/*
 * Draws an ellipse by dragging. A press records the start corner and picks the brushes, each move
 * that reaches a new pixel redraws the shape into the editor's preview, and the release ends the
 * preview and commits the covered rectangle. The outline uses the editor brush for the primary
 * colour index, and the fill uses a one-pixel bitmap of the other colour. Which index is primary
 * depends on the button and on whether the tool is in fill-only mode. Two held keyboard actions,
 * tracked by the key handlers into flags, make the shape regular or centre it on the start point,
 * and the next mouse move reads those flags.
 */
using Core.CoreOS.Input;

using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Utils;
using SolbeTec.Plugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Radio;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    /// <summary>
    /// The SHIFT and ALT defaults bind the action names held in DrawCircle and DrawCentred, which
    /// KeyboardInputDown and KeyboardInputUp poll.
    /// </summary>
    [FrameBasedInputDefault("SHIFT","ElipseToolDrawCircle","Image Editor","Draw Regular Shape" )]
    [FrameBasedInputDefault("ALT","ElipseToolDrawCentred","Image Editor","Draw Centred Shape" )]
    [ImageTool(60, ImageToolAttribute.eCategory.PRIMITIVES, null)]
    public sealed class EllipseTool : BaseTool
    {
        private const string DrawCircle = "ElipseToolDrawCircle";
        private const string DrawCentred = "ElipseToolDrawCentred";
        /// <summary>
        /// True from a press with a real button until its release; MouseInputMove draws nothing
        /// while it is false.
        /// </summary>
        bool m_BrushDown;
		point m_StartPos;
		point m_LastPos;
		irect m_EditRect;
		BitmapBrush m_OutlineBrush;
		BitmapBrush m_FillBrush;
        int m_HalfBrushWidth;
		int m_HalfBrushHeight;
		/// <summary>
		/// Set by MouseInputUp and cleared by MouseInputDown; while it is set, MouseInputMove
		/// redraws even if the cursor has not moved.
		/// </summary>
		bool m_Commit;
        /// <summary>
        /// Outline and fill flags give outline only (radio 0), fill only (1) or both (2); Activate
        /// can set only the first two.
        /// </summary>
        bool m_Outline = true;
		bool m_Filled = false;
		/// <summary>
		/// Held-key flags for a regular shape and for centring the shape on the start point.
		/// </summary>
		bool m_Snap = false;
		bool m_CentreEllipse = false;
        public override string DefaultKeyBinding
        {
            get { return "C"; }
        }
        public override ToolKeybinding[] DefaultKeyBindings
        {
            get
            {                
                // Mode 0 (C) is outline only and mode 1 (SHIFT+C) is fill only, as Activate reads
                // them.
                return new ToolKeybinding[] { new ToolKeybinding( "C"  , 0 ), new ToolKeybinding( "SHIFT+C", 1 )};
            }
        }
        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_Ellipse"; }
        }

        public override string LocalisedToolTip
        {
            get { return "ImageEditor_Tool_EllipseOutline"; }
        }

        public override string SplitToolTip
        {
            get { return "ImageEditor_Tool_EllipseFilled"; }
        }

        public override string IconFile
        {
            get { return "icon_IE_elipse.png"; }
        }

        public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            // The info text's single localisation argument is the key currently bound to the
            // regular-shape action.
            _retLocArgs = new string[] { SolbeTec.Utils.KeyboardShortcutManager.GetShortcut(DrawCircle) };
            return "ImageEditor_EllipseTool_Info";
        }
        
        public override string ToolCursor
        {
            get { return "NEW_elipse"; }
        }

        public override bool StopAnimOnEdit { get { return true; } }

		public override bool Activate(int _mode)
        {
            // Any mode other than 1 selects outline only, and the radio group, if
            // GetSettingsGadget has built it, is moved to match.
            m_Filled =( _mode == 1 );
			m_Outline = !m_Filled;
            if (m_fillModeRadioGroup != null)
            {
                m_fillModeRadioGroup.SelectedIndex = _mode;
            }

            return false;
		}

        private RadioGroup m_fillModeRadioGroup;
        public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            GUIBase settingsGadget = _modulePackage.WindowManager.CreateLayout("Tool_Settings_Shape")[0] as GUIBase;

            RadioGroup rg = settingsGadget.FindGadget<RadioGroup>("fill_radio_group", true);
            m_fillModeRadioGroup = rg;
            // The gadget opens on index 0 unless the outline is off, so a both-on state shows as 0
            // here.
            rg.SelectedIndex = m_Outline ? 0 : 1;
            // Index 2 turns both outline and fill on; the editor is told of every change so its
            // split mode follows.
            rg.OnValueChanged += delegate(string _strVal)
            {
                int value = rg.SelectedIndex;
                switch (value)
                {
                    case 0:
                        m_Filled = false;
                        m_Outline = true;
                        break;
                    case 1:
                        m_Filled = true;
                        m_Outline = false;
                        break;
                    case 2:
                        m_Filled = m_Outline = true;
                        break;
                }
                m_editor.ToolSplitModeChanged(rg.SelectedIndex);
            };
            return settingsGadget;
        }

		public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
		{
            // A button index of -1 is ignored here and in MouseInputUp, so no drag starts or ends
            // for it.
            if (-1 == _buttonIndex)
                return (null);

		    m_BrushDown = true;
			m_Commit = false;

			m_StartPos = new point(_px, _py);

            // Any button other than 0 maps to index 1. In fill-only mode the indexes swap so the
            // fill takes the clicked button's colour: a left press then gives primary 1 and
            // secondary 0, so the fill colour comes from index 0.
            int primary_index = (_buttonIndex == 0) ? 0 : 1;
            if (m_Filled && !m_Outline)
            {
                primary_index ^= 1;
            }
            int secondary_index = primary_index ^ 1;

			
			m_OutlineBrush = m_editor.GetBrush(primary_index);
            Colour colour = (Colour)m_editor.GetDrawColour(secondary_index);
            // The fill brush is a 1x1 bitmap of the secondary colour, used as the pattern for
            // FillEllipse.
            m_FillBrush = new BitmapBrush(new Bitmap32(colour, 1, 1));
			m_editor.SetBrushDisplayColourIndex(_buttonIndex);

			m_HalfBrushWidth = m_OutlineBrush.Width / 2;
			m_HalfBrushHeight = m_OutlineBrush.Height / 2;

			ipoint Start = new ipoint((int)System.Math.Floor(_px) - m_HalfBrushWidth, (int)System.Math.Floor(_py) - m_HalfBrushHeight);
			m_EditRect = new irect(Start.x, Start.y, m_HalfBrushWidth, m_HalfBrushHeight, true);
			// Opens the preview that MouseInputMove draws into and MouseInputUp ends.
			m_editor.PreviewBegin(false);
			
			// Starts equal to the start point, so a move that stays on the pressed pixel draws
			// nothing.
			m_LastPos = new point(m_StartPos);


			return null;
		}

		public override EditResult MouseInputMove(float _px, float _py, object _params = null)
		{
			if (m_BrushDown)
			{
				int dx = (int)System.Math.Floor(_px);
				int dy = (int)System.Math.Floor(_py);
				int sx = (int)System.Math.Floor(m_StartPos.x);
				int sy = (int)System.Math.Floor(m_StartPos.y);
				// Half-extents for the centred mode; corner mode uses the two corners directly.
				int width = System.Math.Abs( sx - dx );
				int height = System.Math.Abs( sy - dy );

                // Update only if something changed.
				if ( m_Commit || 
					0.0f < System.Math.Abs(dx - m_LastPos.x) || 0.0f < System.Math.Abs(dy - m_LastPos.y))
			    {
					int x1, y1, x2, y2;

					// If user wants to draw the ellipse around the start position
					if ( m_CentreEllipse )
					{
						// Snapping makes both half-extents the larger one: start (10,10) and
						// cursor (14,17) give 4 and 7, so both become 7 and the box runs from
						// (3,3) to (17,17).
						if ( m_Snap )
						{
							if ( width > height )
								height = width;
							else
								width = height;
						}
						x1 = sx - width;
						y1 = sy - height;
						x2 = sx + width;
						y2 = sy + height;
					}
					else
					{
						x1 = (int)System.Math.Floor(m_StartPos.x);
						y1 = (int)System.Math.Floor(m_StartPos.y);
						x2 = dx;
						y2 = dy;
					}

					// Make the ellipse into a circle if user request it
					Vector2 d = new Vector2(x2 - x1, y2 - y1);
					if ( !m_CentreEllipse )
					{
						// Snapping in corner mode stretches the shorter side to the longer one's
						// length and keeps its direction: start (10,10) and cursor (14,17) give d
						// = (4,7), so x2 becomes 10 + 7 = 17.
						if ( m_Snap )
						{
                            if (System.Math.Abs(d.X) < System.Math.Abs(d.Y))
							{
								x2 = (int)System.Math.Floor(x1 + System.Math.Sign(d.X) * System.Math.Abs(d.Y));
							}
							else
							{
								y2 = (int)System.Math.Floor(y1 + System.Math.Sign(d.Y) * System.Math.Abs(d.X));
							}
						}
						x1 = (int)System.Math.Floor(m_StartPos.x);
						y1 = (int)System.Math.Floor(m_StartPos.y);
					}
					bool changed = false;

                    int tmpHalfBrushWidth = m_HalfBrushWidth;
                    int tmpHalfBrushHeight = m_HalfBrushHeight;
                    // Only a negative half size is raised to 1; zero stays zero.
                    if (0 > tmpHalfBrushWidth)
                    {
                        tmpHalfBrushWidth = 1;
                    }
                    if (0 > tmpHalfBrushHeight)
                    {
                        tmpHalfBrushHeight = 1;
                    }
					// Normalising the corners lets a drag go up or left of the start point.
					int left = System.Math.Min(x2, x1);
                    int top = System.Math.Min(y2, y1);
                    int right = System.Math.Max(x2, x1);
                    int bottom = System.Math.Max(y2, y1);
					// The dirty rectangle grows by a whole brush size on each side, plus one more
					// pixel on the right and bottom, so the outline stamp stays inside it.
					irect editRect = new irect(left - m_OutlineBrush.Width, top - m_OutlineBrush.Height, right + m_OutlineBrush.Width + 1, bottom + m_OutlineBrush.Height + 1, false);

					m_EditRect = editRect;


					// Each redraw starts with PreviewUpdateBegin and, when something was drawn,
					// ends with PreviewUpdateEnd on the dirty rectangle.
					m_editor.PreviewUpdateBegin(true);
					Bitmap32 PreviewImage = m_editor.PreviewImage;
        			Bitmap8 selMask = m_editor.SelectionMask;

                    if (m_Filled)
					{
						changed = PreviewImage.FillEllipse( new ipoint( left, top ), new ipoint( right, bottom ), m_FillBrush.Bitmap, null, selMask );	
					}

					if ( m_Outline )
					{
						if ( m_Filled )
						{
                            // With both on, the outline is drawn into a separate bitmap the size
                            // of the preview and then blended over it, so the outline lies on top
                            // of the fill.
                            Bitmap32 outlineBitmap = new Bitmap32(PreviewImage.Width, PreviewImage.Height, (uint[])null);
                            // The outline box is moved up and left by half the brush size,
                            // matching the offset of the start rectangle in MouseInputDown.
                            changed |= outlineBitmap.DrawEllipse(new ipoint(left - tmpHalfBrushWidth, top - tmpHalfBrushHeight), new ipoint(right - tmpHalfBrushWidth, bottom - tmpHalfBrushHeight), m_OutlineBrush.Bitmap, null, selMask);
                            PreviewImage.BlendBitmap(new SolbeTec.Core.Utils.ipoint(0, 0), outlineBitmap, null, selMask);
                        }
                        else
                        {
                            changed = PreviewImage.DrawEllipse(new ipoint(left - tmpHalfBrushWidth, top - tmpHalfBrushHeight), new ipoint(right - tmpHalfBrushWidth, bottom - tmpHalfBrushHeight), m_OutlineBrush.Bitmap, null, selMask);
                        }
					}

					// If neither drawing call reports a change, PreviewUpdateEnd is not called for
					// this update.
					if ( changed )
					{
						m_editor.PreviewUpdateEnd( editRect );
					}

					// The recorded position gates the next redraw.
					m_LastPos.x = dx;
					m_LastPos.y = dy;
				}
			}
			return null;
		}

		public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
		{
            if (-1 == _buttonIndex)
                return (null);

		    if (m_BrushDown)
				{
					// Commit
				m_Commit = true;
				// The preview is ended with its result written before the last edit rectangle is
				// committed; a press with no move commits the small rectangle made in
				// MouseInputDown.
				m_editor.PreviewEnd(true);

				m_editor.CommitBitmapEdit(m_EditRect);
				m_BrushDown = false;
				}

			return null;
		}

		public override EditResult KeyboardInputDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat, object _params = null)
		{
            // The flags follow the actions' held state as the shortcut manager reports it, not the
            // key passed in, and the preview changes only when the next move reaches a new pixel.
            if (KeyboardShortcutManager.IsActionDown(m_editor, DrawCircle))
			{
				m_Snap = true;
			}
            if (KeyboardShortcutManager.IsActionDown(m_editor, DrawCentred))
			{
				m_CentreEllipse = true;
			}

			return null;
		}

		public override EditResult KeyboardInputUp(Key _key, uint _scanCode, object _params = null)
		{
            if (!KeyboardShortcutManager.IsActionDown(m_editor, DrawCircle))
			{
				m_Snap = false;
			}
            if (!KeyboardShortcutManager.IsActionDown(m_editor, DrawCentred))
			{
				m_CentreEllipse = false;
			}

			return null;
		}

    }
}
