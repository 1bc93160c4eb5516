/*
 * A draggable marker on a dope sheet timeline that holds a float key and a length and raises
 * PropertyChanged when either changes. A mouse press records the starting key and, if dragging is
 * allowed, subscribes a move handler. Each move passes the drag anchor and the new x to the
 * overridable OnMouseDragged hook. Release unsubscribes, ends the drag and raises OnMoved only if
 * the key differs from its value at the press. Right clicks are reported on release whether or not
 * a drag was in progress, and pins sort by render order.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.UIResources.GUI;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    public class DopeSheetPin : GUIBase, IComparable<DopeSheetPin>
    {
        public delegate void OnPinRightClickEvent(DopeSheetPin _pin);

        /// <summary>
        /// Drag anchor in pixels: it starts at the press x and then advances by however far the
        /// pin's Left actually shifted, so rounding or clamping inside the hook does not build up
        /// drift.
        /// </summary>
        private float m_mouseX;
        private float m_key;
        /// <summary>
        /// Key at the moment of the press; release compares against it to decide whether OnMoved
        /// fires.
        /// </summary>
        private float m_startKey;

        protected bool m_snapped = false;

        protected float m_length;

        public float Key
        {
            get { return this.m_key; }
            set
            {
                // Assigning the same value returns early and raises no PropertyChanged.
                if (this.m_key == value)
                    return;

                this.m_key = value;
                this.OnPropertyChanged();
            }
        }
        public float Length
        {
            get { return this.m_length; }
            set
            {
                if (this.m_length == value)
                    return;

                this.m_length = value;
                this.OnPropertyChanged();
            }
        }

        public bool IsDragging { get; private set; }

        [CSS("render_order", "This pin's render order (low->high)")]
        public int RenderOrder { get; set; } = 0;

        [CSS("can_drag", "Whether or not this pin can be dragged")]
        public bool CanDrag { get; set; } = true;

        [CSS("integer_keys", "Whether this pin is whole number or decimals")]
        public bool IntegerKeys { get; set; } = false;

        [CSS("show_key", "Whether or not to highlight the key it's on")]
        public bool ShowKeyNumber { get; set; } = false;

        [CSS("auto_size")]
        public bool AutoSize { get; set; } = true;

        [CSS("left_align")]
        public bool LeftAlign { get; set; } = true;

        [CSS("clamp_max_offset")]
        public float ClampMaxOffset { get; set; }

        [CSS("clamp_min_offset")]
        public float ClampMinOffset { get; set; }

        [CSS("offset_x", "the relative x offset at which to draw the head of this pin")]
        public GUIMeasurement OffsetX { get; set; } = default;

        [CSS("offset_y", "the relative y offset at which to draw the head of this pin")]
        public GUIMeasurement OffsetY { get; set; } = default;

        public WeakEventStruct<EmptyCallback> OnPinSelected = new();

        public WeakEventStruct<EmptyCallback> OnUserBeginDrag = new();
        public WeakEventStruct<EmptyCallback> OnUserEndDrag = new();

        public WeakEventStruct<EmptyCallback> OnMoved = new();

        public WeakEventStruct<OnPinRightClickEvent> OnRightClick = new();
        
        public WeakEventStruct<PropertyChangedEventHandler> PropertyChanged = new();

        public DopeSheetPin()
        {
            this.LeftAlign = true;
            this.CanDrag = true;
            this.AutoSize = true;
            this.StyleName = "dope_sheet_pin";
            this.OnMouseDown.DoEveryTime(Pin_MouseDown);
            this.OnMouseUp.DoEveryTime(Pin_MouseUp);
        }

        private void Pin_MouseDown(float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons)
        {
            // Captured before the CanDrag check, so it is refreshed on every press, though release
            // only compares it after a drag.
            this.m_startKey = this.Key;
            if (!this.CanDrag)
                return;
            
            // Stops a second press during a drag from subscribing Pin_Drag a second time.
            if (!this.IsDragging)
            {
                OnPinSelected.Throw();
                this.m_mouseX = _mousex;
                this.OnMouseMove.DoEveryTime(Pin_Drag);
                this.IsDragging = true;
                this.OnUserBeginDrag.Throw();
            }
        }
        private void Pin_Drag(float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons)
        {
            if (!this.IsDragging)
                return;

            // Pin position in pixels before the hook runs, or 0 when Left is unset.
            float prev = this.Left == null ? 0f : this.Left.ToPixels(this);

            
            // In integer mode the hook is skipped while the cursor's x is still inside the pin's
            // own content rect, tested at the rect's top so only x matters, and the pin moves only
            // once the pointer leaves it. In decimal mode any change in x is passed on.
            if (this.IntegerKeys)
            {
                if (this.RelativeContentRect.Contains(_mousex, this.RelativeContentRect.top))
                {
                    return;
                }
            }
            else
            {
                if (_mousex == m_mouseX)
                {
                    return;
                }
            }

            this.OnMouseDragged(this.m_mouseX, _mousex);
            
            // Example: anchor 100, mouse at 107, and the hook snaps the pin from 90 to 100 px, so
            // the anchor becomes 110 rather than 107.
            this.m_mouseX += (this.Left == null ? 0f : this.Left.ToPixels(this)) - prev;
        }

        protected virtual void OnMouseDragged(float _prevX, float _newX)
        {
        }

        private void Pin_MouseUp(float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons)
        {
            if (!this.IsDragging)
            {
                if (this.SysFlags.HasFlag(eSystemFlags.IsRightClicked))
                    this.OnRightClick.Throw(this);
                return;
            }

            // Unsubscribing ends drag updates before OnUserEndDrag listeners run.
            this.OnMouseMove.Remove(Pin_Drag);
            this.IsDragging = false;
            this.OnUserEndDrag.Throw();

            // Example: press at key 3, drag to 5 and back to 3, and OnMoved is not raised.
            if (this.m_startKey != this.Key)
                this.OnMoved.Throw();

            // This is reached only while a drag is in progress; the early branch above handles the
            // right-click otherwise.
            if (this.SysFlags.HasFlag(eSystemFlags.IsRightClicked))
            {
                this.OnRightClick.Throw(this);
            }
        }

        public bool Contains(float _globalMouseX, float _globalMouseY)
        {
            float x = 0, y = 0;
            // Converts the screen point into the pin's relative space; y is then ignored, because
            // the rect's top is used, so any height counts as a hit.
            this.Layout.ConvertScreenPositionToRelative(_globalMouseX, _globalMouseY, out x, out y);
            return this.RelativeContentRect.Contains(x, this.RelativeContentRect.top);
        }

        protected void OnPropertyChanged([CallerMemberName] string? _propertyName = null)
        {
            // Skips building event args when there are no listeners.
            if (this.PropertyChanged.HasListeners)
                this.PropertyChanged.Throw(this, new PropertyChangedEventArgs(_propertyName));
        }

        public int CompareTo(DopeSheetPin? other)
        {
            // Lower render order sorts first; for example, 2 against 5 gives -3.
            return this.RenderOrder - other.RenderOrder;
        }
    }
}
