/*
 * Scroll panel that draws a preview of a GMAnimCurve. Setting AnimCurve moves the change
 * subscription from the old curve to the new one, and any change only flags the gadget for
 * re-render. On each client render it merges the graph ranges of the first DisplayChannelCount
 * channels into one shared min and max, widens that range if it is too narrow, then draws an
 * optional grid and each channel's curve against the shared range.
 */
using System;

using SolbeTec.Core.Utils;

using SolbeTec.Resources;
using static SolbeTec.Resources.GMAnimCurveAdapter;

namespace SolbeTec.GUI.Gadgets.Sequences.AnimCurve
{
    public class AnimCurveGadget : ScrollPanel
    {
        private GMAnimCurve m_animCurve;
        public GMAnimCurve AnimCurve
        {
            get { return m_animCurve; }
            set
            {
                if (m_animCurve != null)
                {
                    m_animCurve.StopWatchingForChange(AnimCurve_OnChanged);
                }
                
                m_animCurve = value;

                if (m_animCurve != null)
                { 
                   m_animCurve.StartWatchingForChange(AnimCurve_OnChanged);
                }
            }
        }
        
        private RenderStyle m_renderStyle;
        /// <summary>
        /// Upper limit on the number of channels drawn; the default draws all of them, because the
        /// render takes the smaller of this and the channel count.
        /// </summary>
        public int DisplayChannelCount { get; set; } = int.MaxValue;

        public bool ShouldRenderGrid { get; set; }

        void AnimCurve_OnChanged(object _sender, string _propertyName)
        {
            RequireRender = true;
        }

        public AnimCurveGadget()
        {
            // Make sure to crop off any frame rendering
            Left    = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
            Right   = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
            Top     = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
            Bottom  = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
             
            ShouldRenderGrid = true;
            OnClientRender.DoEveryTime(RenderAnimationCurve);
        }

        public override void Destroy()
        {
            // Clearing through the property unsubscribes from the curve's change events before the
            // base teardown.
            AnimCurve = null;
            base.Destroy();
        }
        
        private void RenderAnimationCurve(TimeSpan _deltatime, rect _contentarea)
        {
            if (AnimCurve == null)
                return;

            int channelIndex;
            int channelCount = Math.Min(DisplayChannelCount, AnimCurve.channels.Count);

            // These start inverted so the first channel's range replaces both values; with zero
            // channels no curve is drawn anyway.
            float minGraphValue = float.MaxValue;
            float maxGraphValue = float.MinValue;
            
            // Get Graph ranges of all channels, so we can scale them globally.
            for (channelIndex = 0; channelIndex < channelCount; channelIndex++)
            {
                var channelGraphRange = AnimCurve.channels[channelIndex].adapter<GMAnimCurveChannelAdapter>().GetGraphRange();
                minGraphValue = Math.Min(channelGraphRange.min, minGraphValue);
                maxGraphValue = Math.Max(channelGraphRange.max, maxGraphValue);
            }
            
            // We dont want to scale infinitely, just expand range a little if its super tiny
            // This stops the curve from being rendered at the very bottom if all points are set to the same value
            if ( Math.Abs(maxGraphValue - minGraphValue) < 0.5d)
            {
                // Example: all points at 2 give min 2 and max 2, which widen to 1.5 and 2.5 so the
                // flat curve sits mid-graph.
                maxGraphValue += 0.5f;
                minGraphValue -= 0.5f;
            }
            
            var adapter = AnimCurve.adapter<GMAnimCurveAdapter>();
            if ( ShouldRenderGrid )
            {
                // The grid style is created on the first grid render and reused afterwards.
                if ( m_renderStyle == null )
                {
                    m_renderStyle = new RenderStyle("ins_animcurve_preview");
                }
                adapter.RenderGrid(_contentarea, m_renderStyle);
            }
            
            for (channelIndex = 0; channelIndex < channelCount; channelIndex++)
            {
                // Render the curve.
                AnimCurve.channels[channelIndex].adapter<GMAnimCurveChannelAdapter>().RenderCurve(_contentarea, minGraphValue, maxGraphValue, GUILayout.DPIPixelToScreenConversion);
            }

        }


        public void UpdateStartEndY(int channel, float start, float end)
        {

        }
    }
}
