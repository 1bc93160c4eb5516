using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	public class DopeSheetPin : GUIBase, IComparable<DopeSheetPin>
	{
		/// <summary>
		/// The Current key this pin is at
		/// </summary>
		public float Key
        {
            get => m_key;
            // The equality check raises PropertyChanged only when the value really changes.
            set { if (m_key != value) { m_key = value; OnPropertyChanged(); } }
        }
		
		/// <summary>
		/// The Length of frames of this pin. Multi part pins work this way
		/// </summary>
		public float Length
		{
			get => m_length;
			set
			{
				// As with Key, setting the same length raises no change notice.
				if (m_length == value)
					return;
				m_length = value;
				OnPropertyChanged();
			}
		}
		
		/// <summary>
		/// Retrieves whether or not this pin is currently being held by the mouse cursor
		/// </summary>
		public bool IsDragging { get; private set; }

        /// <summary>
        /// Pins are sorted based on this order
        /// Lower render order render below higher render order
        ///
        /// if we want a pin to ALWAYS render ontop, just set the order really high...
        /// </summary>
        [CSS("render_order", "This pin's render order (low->high)")]
        public int RenderOrder { get; set; }
			
		
		/// <summary>
		/// Whether or not this pin will follow mouse movement
		///
		/// The Pin will always be able to be right-clicked / selected for whatever reason though
		/// </summary>
		[CSS("can_drag", "Whether or not this pin can be dragged")]
		public bool CanDrag { get; set; }
		
		/// <summary>
		/// If the pin is doing a lot of maths, but is expected to always
		/// be a nice integer, then use this to round correctly
		///
		/// useful for a case like sub-frames and pixel intervals
		/// </summary>
		[CSS("integer_keys", "Whether this pin is whole number or decimals")]
		public bool IntegerKeys { get; set; }
		
		/// <summary>
		/// When true, will show the floored value of the key as text near it.
		/// also expands the left/right content of the pin so we can fit the text
		/// more cleanly onto the pin itself
		/// </summary>
		[CSS("show_key", "Whether or not to highlight the key it's on")]
		public bool ShowKeyNumber { get; set; }
		
		/// <summary>
		/// Whether or not this pin automatically sizes to its content
		///
		/// Leave this alone for pins as they're expected to be 
		/// regularly sized
		/// </summary>
		[CSS("auto_size")]
		public bool AutoSize { get; set; }
		
		/// <summary>
		/// Whether or not this pin is drawn frompos's right side leftwards
		/// or the normal left side rightwards
		///
		/// The actual position remains constant, but the drawing differs
		///
		/// note: if this is true, you'll probably wanna set OffsetX to OffsetX.RIGHT too
		/// </summary>
		[CSS("left_align")]
		public bool LeftAlign { get; set; }
		

		/// <summary>
		/// The max offset in frames that this pin can be moved
		/// This is relative to the start of the current drag
		/// </summary>
		[CSS("clamp_max_offset")]
		public float ClampMaxOffset { get; set; }

		/// <summary>
		/// The min offset in frames that this pin can be moved
		/// This is relative to the start of the current drag
		/// </summary>
		[CSS("clamp_min_offset")]
		public float ClampMinOffset { get; set; }
		
		
		[CSS("offset_x", "the relative x offset at which to draw the head of this pin")]
		public GUIAlignmentInput OffsetX { get; set; }
		
		[CSS("offset_y", "the relative y offset at which to draw the head of this pin")]
		public GUIAlignmentInput OffsetY { get; set; }
		
		public delegate void OnPinRightClickEvent(DopeSheetPin _pin);
		
        
        public WeakEventStruct<EmptyCallback> OnPinSelected = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnUserBeginDrag = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnUserEndDrag = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnMoved = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<OnPinRightClickEvent> OnRightClick = new WeakEventStruct<OnPinRightClickEvent>();
        
        public WeakEventStruct<PropertyChangedEventHandler> PropertyChanged = new WeakEventStruct<PropertyChangedEventHandler>();
        
        
        float m_mouseX;
        float m_key;
        float m_startKey;
        protected bool m_snapped;
		protected float m_length;
        
		/// <summary>
		/// Pins start left-aligned, draggable and auto-sized, and use the "dope_sheet_pin" style.
		/// </summary>
		public DopeSheetPin() : base()
		{
			LeftAlign = true;
			CanDrag = true;
			AutoSize = true;
			StyleName = "dope_sheet_pin";
			OnMouseDown.DoEveryTime(Pin_MouseDown);
			OnMouseUp.DoEveryTime(Pin_MouseUp);
		}
		
        private void Pin_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
	        //to allow right-click menus etc to revert the time to before drag
	        m_startKey = Key;
	        
	        if (!CanDrag)
		        return;
	        
			// The guard keeps a second mouse-down during a drag from adding Pin_Drag to
			// OnMouseMove twice.
			if (!IsDragging)
			{
				//this line mostly made as a fix for the 
				//situation where the pin is being focused on
				//but the mouse is dragging, and the pin shouldnt move, because ClickSelectInput 
				// has to get involved to deselect, and the shit gets messy
				//this was the "simplest" fix
				OnPinSelected.Throw();
				
				//START THE DRAG
				m_mouseX = _mousex;
				
			    // The handler is added only here and removed on mouse-up, so move events reach the
			    // pin only while it is held.
			    OnMouseMove.DoEveryTime(Pin_Drag);
			    IsDragging = true;
			    OnUserBeginDrag.Throw();
			}
		}
		
        private void Pin_Drag(float _mousex, float _mousey, eMouseButtons _buttons)
        {
	        // Mouse moves that arrive after the drag has ended are ignored.
	        if (!IsDragging)
		        return;

	        // A null Left is read as 0 both here and after the drag step, so the shift stays
	        // consistent.
	        float oldLeft = (Left == null) ? 0 : Left.value;

	        bool mouseMoved;
	        if (IntegerKeys)
	        {
		        // With whole-number keys a drag only counts once the cursor x leaves the content
		        // rect, so small moves within one frame cell are ignored. Passing top pins the y
		        // test to the rect, so only x matters.
		        mouseMoved = !RelativeContentRect.Contains(_mousex, RelativeContentRect.top);
	        }
	        else
	        {
		        // With fractional keys any change of x from the last recorded position counts as
		        // movement.
		        mouseMoved = _mousex != m_mouseX;
	        }
	        
			if (mouseMoved)
			{
				OnMouseDragged(m_mouseX, _mousex);
			}
			else
				return;
			
			// Shift the stored mouse x by however far Left moved inside OnMouseDragged, so the
			// next delta is measured against the pin's new place; e.g. Left 100 -> 110 moves
			// m_mouseX 50 -> 60.
			m_mouseX += ((Left != null) ? Left.value : 0) - oldLeft;
		}
		
		protected virtual void OnMouseDragged(float _prevX, float _newX)
		{
			
		}
		
        private void Pin_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
			if (!IsDragging)
			{
				if (SysFlags.HasFlag(eSystemFlags.Mouse_Right))
					OnRightClick.Throw(this);
				return;
			}
			
			//STOP THE DRAG!
            OnMouseMove.Remove(Pin_Drag);
            IsDragging = false;
            OnUserEndDrag.Throw();
            
            // OnMoved fires only when the key differs from the one saved on mouse-down, so a drag
            // that returns to its start raises nothing.
            if (m_startKey != Key)
	            OnMoved.Throw();

            // This is reached only while a drag is in progress; the early branch above handles the
            // right-click otherwise.
            if (SysFlags.HasFlag(eSystemFlags.Mouse_Right))
            {
                OnRightClick.Throw(this);
            }
        }
        
        public bool Contains(float _globalMouseX, float _globalMouseY)
        {
	        float relativeX = 0;
	        float relativeY = 0;
	        
	        Layout.ConvertScreenPositionToRelative(_globalMouseX, _globalMouseY, out relativeX, out relativeY);
	        
			// Only the x position is tested; passing top as y makes any height pass.
			return RelativeContentRect.Contains(relativeX, RelativeContentRect.top);
        }
        
        protected void OnPropertyChanged([CallerMemberName] string _propertyName = null)
        {
	        // The event args are built only when someone is listening.
	        if (PropertyChanged.HasListeners)
	        {
		        PropertyChanged.Throw(this, new PropertyChangedEventArgs(_propertyName));
	        }
        }
        
        public int CompareTo(DopeSheetPin other)
        {
	        // A lower RenderOrder sorts first, so it is drawn below pins with higher orders.
	        return this.RenderOrder - other.RenderOrder;
        }
        
    }
}
