/*
 * A zoom control laid out as a two-column grid holding a percentage label and a slider. Setup
 * pushes the min, max and current zoom plus a fixed centre of 100 into the slider and refreshes
 * the label, and each property setter stores its value before calling it. User changes come back
 * through the slider's OnValueChanged, which updates the stored factor and label and raises
 * OnZoomFactorChange.
 */
using System;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Layout;
using System.Xml;

namespace SolbeTec.GUI.Gadgets
{
    public class ZoomSlider : Grid
    {
        public delegate void ZoomChangeEvent(int zoomFactor);

        /// <summary>
        /// Percent; field initializers give this 100 and the bounds 50 and 200 before the
        /// constructor's first Setup.
        /// </summary>
        private int mZoomFactor = 100;

        [CSS("min_zoom", "min zoom level %")]
        public int MinZoomLevel
        {
            get { return mMinZoomLevel; }
            set { mMinZoomLevel = value; Setup(); }
        }
        private int mMinZoomLevel = 50;

        [CSS("max_zoom", "max zoom level %")]
        public int MaxZoomLevel
        {
            get { return mMaxZoomLevel; }
            set { mMaxZoomLevel = value; Setup(); }
        }
        private int mMaxZoomLevel = 200;

        private Label mLabel;
        private ThumbnailSlider mSlider;

        /// <summary>
        /// Setting this updates the slider and label through Setup but raises no event itself.
        /// </summary>
        public int ZoomFactor { get { return mZoomFactor; } set { mZoomFactor = value; Setup(); } }

        public WeakEventStruct<ZoomChangeEvent> OnZoomFactorChange = new WeakEventStruct<ZoomChangeEvent>();
        public ZoomSlider()
        {
            GridColumnLayout = new GridLayout[]
            {
                new GridLayout(1.0f, eGridLayoutMode.Auto),
                new GridLayout(1.0f, eGridLayoutMode.Auto),
            };
            GridResizeMode = eGridResizeMode.ResizeGridWidth;

            Height = GUIMeasurement.DpiPixels(32.0f);

            mLabel = new Label()
            {
                StyleName = "label_light",
                HandleMouseEvents = true
            };

            mSlider = new ThumbnailSlider()
            {
                StyleName = "zoom_slider_style",
                HandleMouseEvents = true,
            };

            this[0, 0].AddChildGadget(mLabel);
            this[1, 0].AddChildGadget(mSlider);

            Setup();

            // Double-clicking the label sets the slider back to 100% without touching mZoomFactor
            // directly.
            mLabel.OnMouseLeftDoubleClick.DoEveryTime(delegate(float _x, float _y, Core.Utils.eMouseButtons _buttons) { mSlider.SliderValue = 100.0f; });

            mSlider.OnValueChanged.DoEveryTime(ZoomSlider_OnChanged);
        }

        public override void Destroy()
        {
            base.Destroy();
            OnZoomFactorChange.ClearListeners();
        }
        
        private void Setup()
        {
            // Sorting the bounds keeps the slider range ordered even if min is set above max, e.g.
            // min 200 and max 50 give a range of 50 to 200.
            mSlider.MinValue = Math.Min(MinZoomLevel, MaxZoomLevel);
            mSlider.MaxValue = Math.Max(MinZoomLevel, MaxZoomLevel);
            mSlider.SliderValue = ZoomFactor;
            mSlider.CentreValue = 100;
            mLabel.Caption = string.Format("{0}%", mZoomFactor);
        }

        /// <summary>
        /// The string argument is ignored; the value is read from the slider and truncated, so
        /// 149.7 becomes 149.
        /// </summary>
        private void ZoomSlider_OnChanged(string _value)
        {
            mZoomFactor = (int)mSlider.SliderValue;
            mLabel.Caption = string.Format("{0}%", mZoomFactor);
            OnZoomFactorChange.Throw(mZoomFactor);
        }

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
        }
    }
}
