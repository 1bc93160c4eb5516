/*
 * Toggle button split diagonally into a left and a right half, each with its own up, down and
 * hover styles. Mouse moves track which half is hovered and swap in that half's tooltip and
 * hotkey. Presses, focus accepts and ToggleButton raise OnSplitPressed with the affected half.
 * Presses and focus accepts also update the per-half pressed flags that rendering reads. Render
 * draws the left frame and then the right frame over the same content area, choosing each frame
 * from the hover, held and pressed flags.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;


namespace SolbeTec.Plugins.ImageEditor.Gadgets
{
    public class SplitButton : Button
    {
		public delegate void SplitPressedEvent( eSplit _splitIndex );

		public enum eSplit
		{
			Left  = 0,
			Right = 1,
			Both  = 2,
		};

		// Right button.
		private GUIStyle			ButtonUpRight;
		private GUIStyle			ButtonDownRight;
		private GUIStyle			ButtonOverRight;

		private bool[] 				m_bMouseDown				= new bool[2];
		private bool[] 				m_bSplitDown				= new bool[2];
		private int					m_splitOver;
		private string[]			m_tooltipCaptions			= null;
		private string[]			m_commands					= null;


		// DTOR
		public override void Destroy()
		{
			ButtonUpRight.Destroy();
			ButtonDownRight.Destroy();
			ButtonOverRight.Destroy();
			
			base.Destroy();
		}

		public string[] Commands
		{
			get	{ return m_commands; }
			set
			{
				m_commands = value;
			}
		}

        public string RightSplitToolTip
        {
            get;
            set;
        }

        public override string HotkeyName
        {
            get
            {
                return m_hotkeyName;
            }
            set
            {
                m_hotkeyName = value;
            }
        }

        public string AltHotkeyName
        {
            get;
            set;
        }

		public WeakEventStruct< SplitPressedEvent > OnSplitPressed = new WeakEventStruct< SplitPressedEvent >();
		
		
		// MAKERS

		public SplitButton() : base( eButtonFlags.ToggleButton, "split_button" )
		{
			ButtonUpRight				= MakeButtonFrame("split_button_up_right");
			ButtonDownRight				= MakeButtonFrame("split_button_down_right");
			ButtonOverRight				= MakeButtonFrame("split_button_over_right");
			StyleName					= "split_button_up_left";
			ButtonDown.StyleName		= "split_button_down_left";
			ButtonOver.StyleName		= "split_button_over_left";
			
			OnMouseMove.DoEveryTime(new MouseCallback(MouseMoveEvent));
			
			OnFocusAccept.Remove(new FocusAcceptCallback(base.AcceptFlow));
			OnFocusAccept.DoEveryTime(new FocusAcceptCallback(AcceptFlow));
		}
		
		
		private GUIStyle MakeButtonFrame( string _stylename )
		{
			GUIStyle subbutton			= 
					new GUIStyle()
					{
						StyleName			= _stylename,
					};

			return subbutton;
		}
		
		
		protected override void AcceptFlow()
		{
			// Focus accept flips between halves. If the left half is down, the right becomes the
			// pressed half, otherwise the left. The index XOR 1 clears the other half.
			eSplit split = (eSplit)( m_bSplitDown[0] ? 1 : 0 );
			m_bSplitDown[(int)split]  = true;
			m_bSplitDown[(int)split^1] = false;

			if( OnSplitPressed.HasListeners )
				OnSplitPressed.Throw( split );
		}
		
		
		private void	MouseMoveEvent( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			if( MouseOverCount > 0 )
			{
				var ind			= (int)GetSplitIndex( _mousex, _mousey );
				// Captions are captured on the first hover, before the caption line below
				// overwrites ToolTipCaption. Without this, the left half's original caption would
				// be lost.
				if( m_tooltipCaptions == null )
				{
					m_tooltipCaptions = new [] 
					{
						ToolTipCaption,
						RightSplitToolTip
					};
				}
				
				if( ind != m_splitOver )
				{
					// The right half uses AltHotkeyName when one is set. Otherwise both halves
					// show HotkeyName.
					ToolTipInfo.HotkeyName = ind == 1 && AltHotkeyName != null ? AltHotkeyName : HotkeyName;
					ToolTipCaption = m_tooltipCaptions[ ind ];
					m_splitOver = ind;
				}
			}
		}

		private eSplit	GetSplitIndex( float _mx, float _my )
		{
			m_layout.ConvertRelativePositionToGadgetOrigin( _mx, _my, out _mx, out _my ); 
			var r = RelativeContentRect;
			var ind = eSplit.Left;
			// Local coordinates are scaled by the content size, and points past the diagonal count
			// as Right. With w=100, h=40, the point (60,20) gives 0.6+0.5=1.1, so Right. The point
			// (30,10) gives 0.55, so Left. Exactly 1 stays Left.
			if( _mx / r.w + _my / r.h > 1f )
				ind = eSplit.Right;

			return ind;
		}
		
		
		protected override void Button_RenderEvent( TimeSpan _deltatime, rect _contentArea )
		{
			GUIFrame frame				= Frame;
			GUIFrame rightFrame			= ButtonUpRight.Frame;
			Colour colour				= ContentColour;

			// With no hover, -1 makes neither half show its hover frame. The next mouse move then
			// always sees a changed index.
			if( MouseOverCount <= 0 )
				m_splitOver = -1;
			
			// Hover frame when the half is hovered but not down, or while a press is held on a
			// half that was already down.
			if( ( m_splitOver == 0 && m_bSplitDown[0] == false ) || m_bMouseDown[0] && m_bSplitDown[0] && !NewPressed )
			{
				frame					= ButtonOver.Frame;
			}
			else if( m_bSplitDown[0] )
				frame					= ButtonDown.Frame;
			
			if( ( m_splitOver == 1 && m_bSplitDown[1] == false ) || m_bMouseDown[1] && m_bSplitDown[1] && !NewPressed )
			{
				rightFrame				= ButtonOverRight.Frame;
			}
			else if( m_bSplitDown[1] )
				rightFrame				= ButtonDownRight.Frame;
			
			float dpi					= DPIPixelToScreenConversion;
			// Both frames cover the whole content area, and the right one is drawn last, on top.
			frame.RenderFrame( _contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, colour, dpi );
			rightFrame.RenderFrame( _contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, colour, dpi );
		}
		
		
		protected override void PressButton( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			if( _buttons.HasFlag( eMouseButtons.Left ) )
			{
				var splitIndex				= GetSplitIndex(_mousex, _mousey);
				// True only if this half was up before the press.
				NewPressed = !m_bSplitDown[(int)splitIndex];
				m_bMouseDown[(int)splitIndex]	= true;
				m_bSplitDown[(int)splitIndex]	= true;
				// Without Shift, pressing one half releases the other. With Shift, both can stay
				// down, and the event then reports Both.
				if (!_buttons.HasFlag(eMouseButtons.ShiftMod))
				{
					m_bSplitDown[(int)splitIndex ^ 1]	= false;
				}
				else
				{
					if (m_bSplitDown[0] && m_bSplitDown[1])
						splitIndex = eSplit.Both;
				}
				if( OnSplitPressed.HasListeners )
					OnSplitPressed.Throw( splitIndex );
			}
		}
		
		/// <summary>
		/// Raises Left without changing any pressed flags.
		/// </summary>
		public void	ClickButton()
        {
			OnSplitPressed.Throw(eSplit.Left);
		}
		
		public void	ToggleButton()
        {
			// Left only when just the right half is down. In every other case Right is raised.
			if (!m_bSplitDown[0] && m_bSplitDown[1])
			{
				OnSplitPressed.Throw(eSplit.Left);
			}
			else
			{
				OnSplitPressed.Throw(eSplit.Right);
			}
		}
		
		
		protected override void ReleaseButton( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			// The held flags clear only once the left button is no longer reported and the system
			// flags still show it tracked.
			if( !_buttons.HasFlag( eMouseButtons.Left ) && SysFlags.HasFlag( eSystemFlags.Mouse_Left ) )
			{
				m_bMouseDown[0]				= m_bMouseDown[1] = false;
                NewPressed = false;
			}
		}
		
		
		
		public void	SetPressed( int _split, bool _pressed )
		{
			// Other indices, including eSplit.Both (2), are ignored.
			if( _split == 0 || _split == 1 )
				m_bSplitDown[_split]		= _pressed;
		}
		
		public void	ClearPressed()
		{
			m_bSplitDown[0]			= m_bSplitDown[1] = false;
		}
	}
}
