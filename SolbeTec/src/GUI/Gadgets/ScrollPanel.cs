using System;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Raised when the room the scroll bars take from the view changes: the adjustment at each edge.
    /// </summary>
    public delegate void AdjustedForScrollBarsCallback(float _left, float _top, float _right, float _bottom);

    //---------------------------------------------------------------------------
    /// <summary>
    /// Shows its child gadgets through a window that scrolls over them: the mouse wheel and the
    /// scroll bars move the view, which never goes past the children's area. A scroll bar is
    /// shown only while the children do not fit in that direction.
    /// </summary>
    public class ScrollPanel : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        public WeakEventStruct<AdjustedForScrollBarsCallback> OnAdjustedForScrollBars = new WeakEventStruct<AdjustedForScrollBarsCallback>();

        private readonly ScrollBar[] m_scrollBars = new ScrollBar[2];

        /// <summary>
        /// Index by eGUIDirection: [0] the vertical bar, [1] the horizontal one. The bars are made on
        /// first use through NewVerticalScrollBar/NewHorizontalScrollBar, so a derived panel's
        /// constructor has run before its own bars are made.
        /// </summary>
        public ScrollBar[] ScrollBars
        {
            get
            {
                if (m_scrollBars[0] == null)
                {
                    m_scrollBars[(int)eGUIDirection.Vertical] = NewVerticalScrollBar();
                    m_scrollBars[(int)eGUIDirection.Horizontal] = NewHorizontalScrollBar();
                    foreach (var bar in m_scrollBars)
                    {
                        bar.OpposingScrollBar = bar == m_scrollBars[0] ? m_scrollBars[1] : m_scrollBars[0];
                        AddGadget(bar);
                    }
                }
                return m_scrollBars;
            }
        }

        protected virtual ScrollBar NewVerticalScrollBar() => new VerticalScrollBar();

        protected virtual ScrollBar NewHorizontalScrollBar() => new HorizontalScrollBar();

        public float MaxVScroll => MaxScrollValue(eGUIDirection.Vertical);

        public float MaxHScroll => MaxScrollValue(eGUIDirection.Horizontal);

        /// <summary>
        /// Room the shown vertical bar takes at the right of the view (0 while it is hidden).
        /// </summary>
        public float ScrollBarRightAdjustment => BarRoom(eGUIDirection.Vertical);

        /// <summary>
        /// Room the shown horizontal bar takes at the bottom of the view (0 while it is hidden).
        /// </summary>
        public float ScrollBarBottomAdjustment => BarRoom(eGUIDirection.Horizontal);

        /// <summary>
        /// No bar stands at the top edge.
        /// </summary>
        public float ScrollBarTopAdjustment => 0.0f;

        private float BarRoom(eGUIDirection _direction)
        {
            ScrollBar bar = m_scrollBars[(int)_direction];
            if (bar == null || bar.RequestDisabled)
                return 0.0f;
            rect r = bar.RelativeContentRect;
            if (r == null)
                return 0.0f;
            return _direction == eGUIDirection.Vertical ? r.w : r.h;
        }

        private eScrollPanelFlags m_flags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.HorizontalScroll;

        [CSS("wheel_increment", "pixels scrolled per wheel step", eCSSMode.Style)]
        public float WheelIncrement { get; set; } = 40.0f;

        //---------------------------------------------------------------------------
        public ScrollPanel()
            : this("scroll_panel")
        {
        }

        //---------------------------------------------------------------------------
        public ScrollPanel(string _type)
            : base(_type)
        {
            OnMouseWheel.DoEveryTime(ScrollPanel_MouseWheel);
            OnLayoutUpdate.DoEveryTime(ScrollPanel_LayoutUpdate);
            OnPostLayoutUpdate.DoEveryTime(ScrollPanel_PostLayoutUpdate);
        }

        //---------------------------------------------------------------------------
        [CSS("scroll_flags", "which directions scroll", eCSSMode.Layout)]
        public eScrollPanelFlags ScrollPanelFlags
        {
            get { return m_flags; }
            set { m_flags = value; DirtyLayout(); }
        }

        public bool CanScroll(eGUIDirection _direction)
        {
            return m_flags.HasFlag(_direction == eGUIDirection.Vertical ? eScrollPanelFlags.VerticalScroll : eScrollPanelFlags.HorizontalScroll);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The furthest the view can scroll in a direction: the children's extent less the view.
        /// </summary>
        public float MaxScrollValue(eGUIDirection _direction)
        {
            rect total = TotalScrollAreaRect;
            if (total == null)
                return 0;
            float extent = _direction == eGUIDirection.Vertical ? total.bottom : total.right;
            float page = _direction == eGUIDirection.Vertical ? VerticalPageSize : HorizontalPageSize;
            return Math.Max(0, extent - page);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Scrolls to _value, kept between 0 and the furthest scroll.
        /// </summary>
        public void ScrollTo(eGUIDirection _direction, float _value)
        {
            if (!CanScroll(_direction))
                return;
            Scroll(_direction, Math.Clamp(_value, 0, MaxScrollValue(_direction)));
        }

        //---------------------------------------------------------------------------
        public void ScrollBy(eGUIDirection _direction, float _delta)
        {
            float current = _direction == eGUIDirection.Vertical ? VerticalScrollValue : HorizontalScrollValue;
            ScrollTo(_direction, current + _delta);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Brings a child into view, scrolling as little as needed.
        /// </summary>
        public void ScrollIntoView(GUIBase _child)
        {
            rect r = _child.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
            if (r.top < VerticalScrollValue)
                ScrollTo(eGUIDirection.Vertical, r.top);
            else if (r.bottom > VerticalScrollValue + VerticalPageSize)
                ScrollTo(eGUIDirection.Vertical, r.bottom - VerticalPageSize);
            if (r.left < HorizontalScrollValue)
                ScrollTo(eGUIDirection.Horizontal, r.left);
            else if (r.right > HorizontalScrollValue + HorizontalPageSize)
                ScrollTo(eGUIDirection.Horizontal, r.right - HorizontalPageSize);
        }

        //---------------------------------------------------------------------------
        private bool ScrollPanel_MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            bool scrolled = false;
            if (_wheelDelta != 0 && CanScroll(eGUIDirection.Vertical) && MaxScrollValue(eGUIDirection.Vertical) > 0)
            {
                float before = VerticalScrollValue;
                ScrollBy(eGUIDirection.Vertical, -_wheelDelta * WheelIncrement);
                scrolled = before != VerticalScrollValue;
            }
            if (_wheelDeltaX != 0 && CanScroll(eGUIDirection.Horizontal) && MaxScrollValue(eGUIDirection.Horizontal) > 0)
            {
                float before = HorizontalScrollValue;
                ScrollBy(eGUIDirection.Horizontal, _wheelDeltaX * WheelIncrement);
                scrolled |= before != HorizontalScrollValue;
            }
            return scrolled;
        }

        private bool HasBars => m_scrollBars[0] != null || CanScroll(eGUIDirection.Vertical) || CanScroll(eGUIDirection.Horizontal);

        //---------------------------------------------------------------------------
        private void ScrollPanel_LayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            // Makes the bars (on the first layout) before the children are laid out; a panel that scrolls
            // neither way (a grid's cell) has none.
            if (!HasBars)
                return;
            _ = ScrollBars;
            // After a resize the view may be past the end of the children: pull it back.
            foreach (eGUIDirection direction in new[] { eGUIDirection.Vertical, eGUIDirection.Horizontal })
            {
                float current = direction == eGUIDirection.Vertical ? VerticalScrollValue : HorizontalScrollValue;
                float max = MaxScrollValue(direction);
                if (current > max)
                    Scroll(direction, max);
            }
        }

        //---------------------------------------------------------------------------
        private void ScrollPanel_PostLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (!HasBars)
                return;
            bool changed = false;
            foreach (eGUIDirection direction in new[] { eGUIDirection.Vertical, eGUIDirection.Horizontal })
            {
                var bar = ScrollBars[(int)direction];
                bool needed = CanScroll(direction) && (MaxScrollValue(direction) > 0 || bar.ScrollBarFlags.HasFlag(eScrollBarFlags.Required));
                if (bar.RequestDisabled == needed)
                {
                    bar.RequestDisabled = !needed;
                    changed = true;
                }
            }
            if (changed && OnAdjustedForScrollBars.HasListeners)
                OnAdjustedForScrollBars.Throw(0.0f, ScrollBarTopAdjustment, ScrollBarRightAdjustment, ScrollBarBottomAdjustment);
        }

        #region IGadget
        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }

        /// <summary>
        /// Saves the panel's contents into _node, leaving out its scroll bars and _ignore (the
        /// gadgets a subclass builds itself).
        /// </summary>
        protected void SavePanelContents(XmlElement _node, XmlDocument _document, System.Collections.Generic.List<GUIBase> _ignore)
        {
            var ignore = new System.Collections.Generic.List<GUIBase>(ScrollBars);
            if (_ignore != null)
                ignore.AddRange(_ignore);
            LayoutManager.SaveContents(this, _node, _document, ignore);
        }
        #endregion
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// A bar along one edge of the gadget it scrolls (its parent): the thumb shows the view's size
    /// and place within the whole; dragging the thumb or clicking the track scrolls the parent.
    /// </summary>
    public class ScrollBar : GUIBase
    //---------------------------------------------------------------------------
    {
        private float m_dragOffset = -1;

        public eGUIDirection Direction { get; private set; }
        public eScrollBarFlags ScrollBarFlags { get; set; } = eScrollBarFlags.AdjustForOpposingBar;
        public ScrollBar OpposingScrollBar { get; set; }
        public float WheelIncrement { get; set; } = 40.0f;
        public float ButtonIncrement { get; set; } = 20.0f;
        public float MouseMoveIncrement { get; set; } = 1.0f;
        public float FlowIncrement { get; set; } = 20.0f;

        [CSS("thickness", "width of the bar", eCSSMode.Layout)]
        public float Thickness { get; set; } = 12.0f;

        /// <summary>
        /// The arrow buttons ([0] scrolls back, [1] forward) and the slider of the bar. The bar
        /// draws its own track and thumb; a bar that puts its slider into a layout of its own (as
        /// the code editor's bars do) scrolls through the slider and buttons instead.
        /// </summary>
        public Button[] ScrollButtons { get; }

        public Slider Slider { get; }

        private bool SliderInUse => Slider.parent != null;

        //---------------------------------------------------------------------------
        public ScrollBar(eGUIDirection _direction, string _type)
            : base(_type)
        {
            Direction = _direction;
            HandleMouseEvents = true;
            PlaceOnEdge();
            OnMouseDown.DoEveryTime(ScrollBar_MouseDown);
            OnMouseMove.DoEveryTime(ScrollBar_MouseMove);
            OnMouseUp.DoEveryTime((_x, _y, _b) => m_dragOffset = -1);
            OnRender.DoEveryTime(ScrollBar_Render);

            ScrollButtons = new[] { new Button(eButtonFlags.None, "scrollbar_button_min"), new Button(eButtonFlags.None, "scrollbar_button_max") };
            ScrollButtons[0].OnButtonClick.DoEveryTime(() => Scroll(-ButtonIncrement));
            ScrollButtons[1].OnButtonClick.DoEveryTime(() => Scroll(ButtonIncrement));
            Slider = new Slider();
            Slider.OnSliderValueChanged.DoEveryTime(_value =>
            {
                if (SliderInUse && parent != null)
                    ScrollParentTo(_value);
            });
        }

        //---------------------------------------------------------------------------
        private void PlaceOnEdge()
        {
            var thickness = GUIMeasurement.DpiPixels(Thickness);
            if (Direction == eGUIDirection.Vertical)
            {
                Top = GUIMeasurement.ZeroNativePixels;
                Bottom = GUIMeasurement.ZeroNativePixels;
                Right = GUIMeasurement.ZeroNativePixels;
                Width = thickness;
            }
            else
            {
                Left = GUIMeasurement.ZeroNativePixels;
                Right = GUIMeasurement.ZeroNativePixels;
                Bottom = GUIMeasurement.ZeroNativePixels;
                Height = thickness;
            }
        }

        //---------------------------------------------------------------------------
        private float Value => Direction == eGUIDirection.Vertical ? parent.VerticalScrollValue : parent.HorizontalScrollValue;
        private float Page => Direction == eGUIDirection.Vertical ? parent.VerticalPageSize : parent.HorizontalPageSize;
        private float Total
        {
            get
            {
                rect total = parent.TotalScrollAreaRect;
                if (total == null)
                    return 0;
                return Math.Max(Page, Direction == eGUIDirection.Vertical ? total.bottom : total.right);
            }
        }
        private float Track => Direction == eGUIDirection.Vertical ? RelativeContentRect.h : RelativeContentRect.w;

        //---------------------------------------------------------------------------
        /// <summary>
        /// The thumb's start and length along the track.
        /// </summary>
        private void Thumb(out float _start, out float _length)
        {
            float total = Total;
            float track = Track;
            if (total <= 0)
            {
                _start = 0;
                _length = track;
                return;
            }
            _length = Math.Max(track * Page / total, Math.Min(track, 8));
            _start = (track - _length) * (Value / Math.Max(1, total - Page));
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Scrolls the parent by _delta pixels.
        /// </summary>
        public void Scroll(float _delta)
        {
            ScrollParentTo(Value + _delta);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Decides at once, from the parent panel's current range, whether the bar is shown
        /// (as the panel does after its layout).
        /// </summary>
        public void EarlyUpdateRange()
        {
            if (parent is ScrollPanel panel)
                RequestDisabled = !(panel.CanScroll(Direction) && (panel.MaxScrollValue(Direction) > 0 || ScrollBarFlags.HasFlag(eScrollBarFlags.Required)));
        }

        //---------------------------------------------------------------------------
        private void ScrollParentTo(float _value)
        {
            if (parent is ScrollPanel panel)
                panel.ScrollTo(Direction, _value);
            else if (parent != null)
                parent.Scroll(Direction, Math.Clamp(_value, 0, Math.Max(0, Total - Page)));
        }

        //---------------------------------------------------------------------------
        private void ScrollBar_MouseDown(float _mx, float _my, eMouseButtons _buttons)
        {
            if (SliderInUse || !_buttons.HasFlag(eMouseButtons.Left) || parent == null)
                return;
            float at = Direction == eGUIDirection.Vertical ? _my : _mx;
            Thumb(out float start, out float length);
            if (at >= start && at <= start + length)
            {
                m_dragOffset = at - start;
            }
            else
            {
                Scroll(at < start ? -Page : Page);
            }
        }

        //---------------------------------------------------------------------------
        private void ScrollBar_MouseMove(float _mx, float _my, eMouseButtons _buttons)
        {
            if (SliderInUse || m_dragOffset < 0 || !_buttons.HasFlag(eMouseButtons.Left) || parent == null)
                return;
            float at = Direction == eGUIDirection.Vertical ? _my : _mx;
            Thumb(out _, out float length);
            float free = Track - length;
            if (free <= 0)
                return;
            ScrollParentTo((at - m_dragOffset) / free * (Total - Page));
        }

        //---------------------------------------------------------------------------
        private void ScrollBar_Render(TimeSpan _delta, rect _contentArea)
        {
            if (parent == null)
                return;
            if (SliderInUse)
            {
                // The slider shows the place: its range is the scrollable distance.
                Slider.MaxValue = Math.Max(0, Total - Page);
                Slider.SliderValue = Value;
                return;
            }
            Thumb(out float start, out float length);
            var thumb = Direction == eGUIDirection.Vertical
                ? new rect(_contentArea.x, _contentArea.y + start, _contentArea.w, length)
                : new rect(_contentArea.x + start, _contentArea.y, length, _contentArea.h);
            if (Frame.Valid)
                Frame.RenderFrame(thumb.x, thumb.y, thumb.w, thumb.h, ContentColour, DPIPixelToScreenConversion);
            else
                SolbeTec.Graphics.Scene.DrawQuad(thumb, ContentColour);
        }
    }
}
