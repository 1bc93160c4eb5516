/*
 * Pans and zooms a view of its child gadgets: the zoom is read from and written to the layout's
 * clip scale, and the pan is the horizontal and vertical scroll values, in canvas units. A mouse
 * drag stores the last screen position in m_panFrom on button down, pans by each move's difference
 * divided by the zoom, and clears it on button up. The wheel scrolls, or with Control (Alt under
 * AltZoom) zooms about the mouse. In InputOnlyMode the same gestures are only reported through
 * OnPanInput and OnZoomInput. Space is tracked in one static flag shared by every pan area, which
 * also decides whether canvas tools should take mouse buttons.
 */
using System;
using System.Xml;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Layout;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A view onto a canvas (its child gadgets) that can be panned and zoomed: the zoom is the
    /// layout's clip scale and the pan its clip offset. The middle button (or the left one with
    /// Space held) drags the view; the wheel scrolls it, or zooms about the mouse with Control.
    /// </summary>
    public class PanArea : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// Thrown by SetZoom on every real zoom change.
        /// </summary>
        public WeakEventStruct<ZoomCallback> OnZoom = new WeakEventStruct<ZoomCallback>();
        /// <summary>
        /// Thrown once a zoom action is done: by PanAreaZoom when asked to, ZoomCentreFit and
        /// ZoomReset.
        /// </summary>
        public WeakEventStruct<ZoomCallback> OnZoomFinished = new WeakEventStruct<ZoomCallback>();
        /// <summary>
        /// Thrown by every Pan set with the requested change, and in input-only mode with the drag
        /// or wheel change instead of panning.
        /// </summary>
        public WeakEventStruct<PanInputCallback> OnPanInput = new WeakEventStruct<PanInputCallback>();
        /// <summary>
        /// Thrown by ZoomAbout with the change in zoom, and by the wheel in input-only mode with
        /// the raw step.
        /// </summary>
        public WeakEventStruct<ZoomInputCallback> OnZoomInput = new WeakEventStruct<ZoomInputCallback>();

        protected ZoomWidget m_zoomWidget;
        /// <summary>
        /// Screen position at the last drag step; null whenever no drag is running.
        /// </summary>
        private point m_panFrom;
        /// <summary>
        /// Static, so Space pressed over one pan area counts for all of them, and for
        /// ShouldListenToMouseEvents.
        /// </summary>
        private static bool ms_spaceHeld;

        /// <summary>
        /// SetZoom clamps every zoom into MinScale to MaxScale.
        /// </summary>
        public float MinScale { get; set; } = 0.05f;
        public float MaxScale { get; set; } = 32.0f;
        /// <summary>
        /// One wheel step zooms by 1 + this (1.1 by default); ZoomIn and ZoomOut use twice it
        /// (1.2).
        /// </summary>
        public float WheelZoomIncrement { get; set; } = 0.1f;
        /// <summary>
        /// Screen pixels per wheel unit, divided by the zoom to get canvas units.
        /// </summary>
        public float WheelScrollIncrement { get; set; } = 40.0f;
        public float MouseMoveIncrement { get; set; } = 1.0f;
        /// <summary>
        /// Screen pixels left free on each side of the view by ZoomCentreFit.
        /// </summary>
        public float CentreFitMargin { get; set; } = 16.0f;
        /// <summary>
        /// Canvas units added to the fit area's width and height before the fit zoom is worked out.
        /// </summary>
        public float CentreFitBuffer { get; set; }
        public bool AllowZooming { get; set; } = true;
        public bool AllowPinchToZoom { get; set; } = true;
        public bool AllowVerticalScrolling { get; set; } = true;
        public bool AllowHorizontalScrolling { get; set; } = true;
        /// <summary>
        /// When set, Alt instead of Control turns the wheel into zoom.
        /// </summary>
        public bool AltZoom { get; set; }
        /// <summary>
        /// The mouse's pan and zoom input is only reported (OnPanInput, OnZoomInput): the view stays.
        /// </summary>
        public bool InputOnlyMode { get; set; }
        /// <summary>
        /// Read only when the zoom widget is created.
        /// </summary>
        public bool UseMiniZoomWidget { get; set; }

        //---------------------------------------------------------------------------
        public PanArea()
            : base("pan_area")
        {
            HandleMouseEvents = true;
            OnMouseDown.DoEveryTime(PanArea_MouseDown);
            OnMouseMove.DoEveryTime(PanArea_MouseMove);
            // Any button release ends a drag.
            OnMouseUp.DoEveryTime((_x, _y, _b) => m_panFrom = null);
            OnMouseWheel.DoEveryTime(PanArea_MouseWheel);
            OnKeyDown.DoEveryTime((Key _key, Scancode _sc, KeyModifiers _mod, bool _repeat) =>
            {
                // Key down and up only track Space, for panning with the left button.
                if (_key == Key.Space)
                    ms_spaceHeld = true;
                return false;
            });
            OnKeyUp.DoEveryTime((Key _key, Scancode _sc) =>
            {
                if (_key == Key.Space)
                    ms_spaceHeld = false;
            });
        }

        //---------------------------------------------------------------------------
        public ZoomWidget ZoomWidget => m_zoomWidget;

        public bool ShowZoomWidget
        {
            get { return m_zoomWidget != null; }
            set
            {
                // Turning the widget on twice adds nothing; turning it off removes and destroys
                // it.
                if (value && m_zoomWidget == null)
                {
                    m_zoomWidget = new ZoomWidget(ZoomWidget.eToolFlags.Default, UseMiniZoomWidget);
                    m_zoomWidget.PanArea = this;
                    AddGadget(m_zoomWidget);
                }
                else if (!value && m_zoomWidget != null)
                {
                    RemoveGadget(m_zoomWidget);
                    m_zoomWidget.Destroy();
                    m_zoomWidget = null;
                }
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Mouse buttons a canvas tool should act on: not while the view is being dragged.
        /// </summary>
        public static bool ShouldListenToMouseEvents(eMouseButtons _buttons)
        {
            // Middle-button use, and anything while Space is held, belongs to panning.
            return !_buttons.HasFlag(eMouseButtons.Middle) && !ms_spaceHeld;
        }

        /// <summary>
        /// Active when it has focus or the mouse is over it.
        /// </summary>
        public virtual bool IsPanAreaActive() => HasFocus || WindowManager.MouseIsOverGadget(this, WindowManager.MouseX, WindowManager.MouseY);

        #region Zoom and pan
        //---------------------------------------------------------------------------
        public float Zoom
        {
            // The zoom is the layout's clip scale; 1 shows the canvas at its own size.
            get { return m_layout.ClipScale; }
            set { SetZoom(value); }
        }

        public point Pan
        {
            // The pan is the canvas point at the view's top-left, in canvas units.
            get { return new point(HorizontalScrollValue, VerticalScrollValue); }
            set
            {
                // A null pan is ignored.
                if (value == null)
                    return;
                // The change is taken before scrolling, so listeners get how far the pan was asked
                // to move.
                float dx = value.x - HorizontalScrollValue;
                float dy = value.y - VerticalScrollValue;
                Scroll(eGUIDirection.Horizontal, value.x);
                Scroll(eGUIDirection.Vertical, value.y);
                OnPanInput.Throw(dx, dy);
            }
        }

        //---------------------------------------------------------------------------
        private void SetZoom(float _zoom)
        {
            // Out-of-range values are clamped, not refused: 40 with MaxScale 32 gives 32.
            float zoom = Math.Clamp(_zoom, MinScale, MaxScale);
            // An unchanged zoom returns here, so no layout work and no OnZoom.
            if (zoom == m_layout.ClipScale)
                return;
            m_layout.ClipScale = zoom;
            // A new clip scale changes the layout, which must be redone.
            DirtyLayout();
            RequireRender = true;
            OnZoom.Throw(zoom);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Changes the zoom by _zoomDelta and pans so that the canvas point (_x, _y) is at the
        /// top-left of the view.
        /// </summary>
        public void PanAreaZoom(float _x, float _y, float _zoomDelta, bool _notify = true)
        {
            PanAreaZoom(PanDestination.TopLeft, _x, _y, _zoomDelta, _notify);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Changes the zoom by _zoomDelta and pans so that the canvas point (_x, _y) is at the
        /// given place of the view.
        /// </summary>
        public void PanAreaZoom(PanDestination _destination, float _x, float _y, float _zoomDelta, bool _notify = true)
        {
            // With zooming not allowed the zoom stays, but the pan below still happens.
            if (AllowZooming)
                SetZoom(Zoom + _zoomDelta);
            // The view's size in canvas units, using the zoom just set.
            float viewW = RelativeClipRect.w / Zoom;
            float viewH = RelativeClipRect.h / Zoom;
            // The destination is read as a place in a three-by-three grid: the remainder gives the
            // column and the quotient the row, each turned into a fraction 0, 0.5 or 1 of the
            // view.
            int d = (int)_destination;
            float fx = (d % 3) * 0.5f;
            float fy = (d / 3 % 3) * 0.5f;
            // For example a view of 800×600 at zoom 2 covers 400×300 canvas units; centring on
            // (1000, 500) pans to (800, 350).
            Pan = new point(_x - viewW * fx, _y - viewH * fy);
            if (_notify)
                OnZoomFinished.Throw(Zoom);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Zooms by _factor keeping the canvas point under the view point (_vx, _vy) in place.
        /// </summary>
        public void ZoomAbout(float _vx, float _vy, float _factor)
        {
            // Zoom about a point: the canvas point under (_vx, _vy) is found at the old zoom and
            // put back under it at the new one.
            float oldZoom = Zoom;
            float canvasX = HorizontalScrollValue + _vx / oldZoom;
            float canvasY = VerticalScrollValue + _vy / oldZoom;
            SetZoom(oldZoom * _factor);
            // Uses the zoom actually set, so the point stays put even when clamping changed the
            // factor; for example scroll (100, 50), zoom 1, view point (200, 100) gives canvas
            // (300, 150), and doubling pans to (200, 100).
            Pan = new point(canvasX - _vx / Zoom, canvasY - _vy / Zoom);
            // Reports the real change in zoom, which is 0 when the zoom was already at its limit.
            OnZoomInput.Throw(Zoom - oldZoom, false);
        }

        /// <summary>
        /// Zooms about the view's centre by 1 + twice the wheel increment, 1.2 by default; ZoomOut
        /// divides by the same amount.
        /// </summary>
        public void ZoomIn() => ZoomAbout(RelativeClipRect.w * 0.5f, RelativeClipRect.h * 0.5f, 1.0f + WheelZoomIncrement * 2);
        public void ZoomOut() => ZoomAbout(RelativeClipRect.w * 0.5f, RelativeClipRect.h * 0.5f, 1.0f / (1.0f + WheelZoomIncrement * 2));

        public void ZoomReset()
        {
            // The pan is left as it is.
            SetZoom(1.0f);
            // OnZoomFinished is thrown even when the zoom was already 1.
            OnZoomFinished.Throw(Zoom);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The area of the canvas that "fit" shows: by default the children's extent.
        /// </summary>
        protected virtual void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            // With no scroll area an empty rect is used, so ZoomCentreFit keeps the zoom.
            rect total = TotalScrollAreaRect ?? new rect();
            _width = total.w;
            _height = total.h;
            _centreX = total.x + total.w * 0.5f;
            _centreY = total.y + total.h * 0.5f;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Zooms so the fit area fills the view (less CentreFitMargin) and centres it.
        /// </summary>
        public virtual void ZoomCentreFit(bool _notify = true)
        {
            GetCentreFitArea(out float w, out float h, out float cx, out float cy);
            // At least 1, so a view smaller than its margins cannot give a zero or negative size.
            float viewW = Math.Max(1, RelativeClipRect.w - CentreFitMargin * 2);
            float viewH = Math.Max(1, RelativeClipRect.h - CentreFitMargin * 2);
            if (w > 0 && h > 0 && AllowZooming)
                SetZoom(Math.Min(viewW / (w + CentreFitBuffer), viewH / (h + CentreFitBuffer)));
            // A zero zoom change just centres the fit area in the view.
            PanAreaZoom(PanDestination.MiddleCenter, cx, cy, 0, _notify);
        }

        //---------------------------------------------------------------------------
        public void RestorePanAreaInfo(PanAreaInfo _info)
        {
            // A null info is ignored; a null pan inside it is ignored by the Pan setter.
            if (_info == null)
                return;
            // The stored zoom is clamped like any other.
            SetZoom(_info.zoom);
            Pan = _info.pan;
        }
        #endregion

        #region Input
        //---------------------------------------------------------------------------
        private void PanArea_MouseDown(float _mx, float _my, eMouseButtons _buttons)
        {
            // Only the middle button, or the left with Space held, starts a drag; the position is
            // taken in screen coordinates, as each move is.
            if (_buttons.HasFlag(eMouseButtons.Middle) || (ms_spaceHeld && _buttons.HasFlag(eMouseButtons.Left)))
                m_panFrom = new point(WindowManager.MouseX, WindowManager.MouseY);
        }

        //---------------------------------------------------------------------------
        private void PanArea_MouseMove(float _mx, float _my, eMouseButtons _buttons)
        {
            if (m_panFrom == null)
                return;
            // A drag whose buttons were released without a mouse-up event is ended here.
            if (!_buttons.HasFlag(eMouseButtons.Middle) && !_buttons.HasFlag(eMouseButtons.Left))
            {
                m_panFrom = null;
                return;
            }
            // Screen movement becomes canvas units: 100 pixels at zoom 2 is 50.
            float dx = (WindowManager.MouseX - m_panFrom.x) * MouseMoveIncrement / Zoom;
            float dy = (WindowManager.MouseY - m_panFrom.y) * MouseMoveIncrement / Zoom;
            // Each step is measured from the previous one, not from where the drag began.
            m_panFrom = new point(WindowManager.MouseX, WindowManager.MouseY);
            if (InputOnlyMode)
            {
                // Reports the pan the drag would have made, with disabled axes set to 0.
                OnPanInput.Throw(AllowHorizontalScrolling ? -dx : 0, AllowVerticalScrolling ? -dy : 0);
                return;
            }
            // The pan moves against the mouse, so the canvas follows the pointer.
            Pan = new point(HorizontalScrollValue - (AllowHorizontalScrolling ? dx : 0), VerticalScrollValue - (AllowVerticalScrolling ? dy : 0));
        }

        //---------------------------------------------------------------------------
        private bool PanArea_MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            // The zoom modifier is Alt under AltZoom, otherwise Control.
            bool zoom = AltZoom ? _buttons.HasFlag(eMouseButtons.AltMod) : _buttons.HasFlag(eMouseButtons.ControlMod);
            if (zoom && AllowZooming && _wheelDelta != 0)
            {
                if (InputOnlyMode)
                {
                    // Input-only mode reports the wheel step times the increment, and whether Alt
                    // was held.
                    OnZoomInput.Throw(_wheelDelta * WheelZoomIncrement, _buttons.HasFlag(eMouseButtons.AltMod));
                    return true;
                }
                // The mouse position relative to the view's top-left, in view pixels.
                var local = new point(WindowManager.MouseX - AbsoluteClipRect.x, WindowManager.MouseY - AbsoluteClipRect.y);
                // Only the sign of the wheel delta counts: one step in or one step out, whatever
                // its size.
                ZoomAbout(local.x, local.y, _wheelDelta > 0 ? 1.0f + WheelZoomIncrement : 1.0f / (1.0f + WheelZoomIncrement));
                return true;
            }
            // The vertical delta is negated, the horizontal one is not; a delta of 1 at zoom 2
            // gives dy = -20.
            float dy = AllowVerticalScrolling ? -_wheelDelta * WheelScrollIncrement / Zoom : 0;
            float dx = AllowHorizontalScrolling ? _wheelDeltaX * WheelScrollIncrement / Zoom : 0;
            // Returns false only when neither axis would move; zooming, reporting or panning
            // returns true.
            if (dx == 0 && dy == 0)
                return false;
            if (InputOnlyMode)
            {
                OnPanInput.Throw(dx, dy);
                return true;
            }
            // Pans by the wheel's change in canvas units.
            Pan = new point(HorizontalScrollValue + dx, VerticalScrollValue + dy);
            return true;
        }
        #endregion

        #region IGadget
        /// <summary>
        /// Loading, layout and saving use the layout manager's shared helpers.
        /// </summary>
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
        #endregion
    }
}
