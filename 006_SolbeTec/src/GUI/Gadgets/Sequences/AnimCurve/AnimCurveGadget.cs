/*
 * Draws a preview of an animation curve's channels inside a scroll panel. Setting AnimCurve moves
 * the change subscription from the old curve to the new one, so any property change on the bound
 * curve flags the gadget for re-render. Destroy clears the property to drop that subscription. On
 * each client render pass, the graph ranges of the first DisplayChannelCount channels are merged
 * into one vertical range. The grid may then be drawn through the curve's adapter, and finally
 * each channel's adapter draws its curve into the content area using that shared range.
 */
using System;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.AnimCurve;
using SolbeTec.GUI.Gadgets.Data;
using SolbeTec.Graphics;
using SolbeTec.GUI.Austere;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.User.UserPrefs;


namespace SolbeTec.GUI.Gadgets.Sequences.AnimCurve
{
    public class AnimCurveGadget : ScrollPanel
    {
        /// <summary>
        /// The setter unsubscribes before replacing, so the old curve no longer triggers re-renders
        /// here. Assigning null leaves no subscription at all.
        /// </summary>
        public GMAnimCurve AnimCurve
        {
            get { return m_animCurve; }
            set
            {
                if(m_animCurve != null) {
                    m_animCurve.StopWatchingForChange(AnimCurve_OnChanged);
                }
                m_animCurve = value;
                if(m_animCurve != null) {
                    m_animCurve.StartWatchingForChange(AnimCurve_OnChanged);                
                }
            }
        }
        private GMAnimCurve m_animCurve;

        /// <summary>
        /// Caps how many channels are drawn. Because the render takes the minimum of this and the
        /// channel count, the default of Int32.MaxValue means every channel.
        /// </summary>
        public int DisplayChannelCount { get; set; } = Int32.MaxValue;
        public bool ShouldRenderGrid { get; set; }

        public AnimCurveGadget()
        {
            Left    = GUIMeasurement.NativePixels(0);
            Right   = GUIMeasurement.NativePixels(0);
            Top     = GUIMeasurement.NativePixels(0);
            Bottom  = GUIMeasurement.NativePixels(0);

            ShouldRenderGrid = true;

            // The curve drawing is hooked to client render once, for the gadget's whole lifetime.
            OnClientRender.DoEveryTime(RenderAnimationCurve);
        }

        public override void Destroy()
        {
            // Assigning through the property unsubscribes from the curve's change events before
            // the base teardown runs.
            AnimCurve = null;
            
            base.Destroy();
        }

        private void AnimCurve_OnChanged(object _sender, string _propertyName)
        {
            RequireRender = true;
        }

        /// <summary>
        /// Created from a fixed style name on the first grid render and reused on later renders.
        /// </summary>
        private GMAnimCurveAdapter.RenderStyle m_renderStyle;

        private void RenderAnimationCurve(TimeSpan _deltatime, rect _contentarea)
        {
            if(AnimCurve == null) return;

            // Gather min y values for rectangle bounds
            int channelsToDraw = Math.Min(DisplayChannelCount, AnimCurve.channels.Count);
            // Starting from the extremes lets the first drawn channel's range replace both values.
            float minY = Single.MaxValue, maxY = Single.MinValue;
            for(int i=0; i<channelsToDraw; ++i) {
                var curveRange = AnimCurve.channels[i].adapter<GMAnimCurveChannelAdapter>().GetGraphRange();
                minY = Math.Min(curveRange.min, minY);
                maxY = Math.Max(curveRange.max, maxY);
            }

            // A flat or nearly flat range is widened by 0.5 each way. For example, a constant
            // channel at 2 gives minY 1.5 and maxY 2.5, so it is not drawn against a near-zero
            // height.
            if(Math.Abs(maxY - minY) < 0.5) {
                maxY += 0.5f;
                minY -= 0.5f;
            }

            float dpiScale = DPIPixelToScreenConversion;

            GMAnimCurveAdapter curveAdapter = AnimCurve.adapter<GMAnimCurveAdapter>();

            // The grid is drawn before the channels, so the curves render over it.
            if(ShouldRenderGrid) {
                if(m_renderStyle == null) {
                    m_renderStyle = new GMAnimCurveAdapter.RenderStyle("ins_animcurve_preview");
                }
                curveAdapter.RenderGrid(_contentarea, m_renderStyle, dpiScale);
            }
            
            rect graphRect = _contentarea;
            float curveHeight = maxY - minY;
            point graphScale = new point(graphRect.w, -graphRect.h / curveHeight);
            
            // Every channel gets the same minY and maxY, so all drawn curves share one vertical
            // scale.
            for(int i=0; i<channelsToDraw; ++i) {
                AnimCurve.channels[i].adapter<GMAnimCurveChannelAdapter>().RenderCurve(_contentarea, minY, maxY, dpiScale);
            }
        }

        #region Footer updates

        public void UpdateStartEndY(int channel, float start, float end)
        {
        }

        #endregion

    }

}
