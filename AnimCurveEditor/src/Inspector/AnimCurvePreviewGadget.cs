/*
 * Draws a thumbnail of an anim curve inside the inspector. SetSource binds a curve through the
 * AnimCurve setter, which moves the change subscription to the new curve; each change only flags
 * the gadget for re-render. On render the grid is drawn first, then every visible channel is drawn
 * against one shared value range padded by ten percent on each side. All curves use a line texture
 * loaded once at construction.
 */
using System;
using System.Linq;
using Core.CoreOS.Input;
using Graphics;
using SolbeTec;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.Plugins.AnimCurveEditor;


namespace SolbeTec.Plugins.AnimCurveEditor.Inspector
{
    internal class AnimCurvePreviewGadget : ScrollPanel, IInspectorPreviewGadget
    {
        private Resources.GMAnimCurve m_animCurve;
        private TextureRef m_texLine;

        private const string LineTextureName = "DashedLineSegment.png";

        private Resources.GMAnimCurveAdapter.RenderStyle m_rstyle;

        /// <summary>
        /// Swaps the change subscription from the old curve to the new one, so only the bound curve
        /// can trigger redraws; assigning null just unsubscribes, and assigning the same curve does
        /// nothing.
        /// </summary>
        private Resources.GMAnimCurve AnimCurve
        {
            get
            {
                return m_animCurve;
            }
            set
            {
                if (value != m_animCurve)
                {
                    if (m_animCurve != null)
                    {
                        m_animCurve.StopWatchingForChange(AnimCurveChanged);
                    }
                    m_animCurve = value;
                    if (m_animCurve != null)
                    {
                        m_animCurve.StartWatchingForChange(AnimCurveChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores which property changed: any change just marks the gadget dirty, and
        /// GraphPanelRender then redraws from the curve's current state.
        /// </summary>
        private void AnimCurveChanged(object _sender, string _property)
        {
            RequireRender = true;
        }

        public AnimCurvePreviewGadget()
        {
            StyleName = "inspector_preview_gadget";

            m_texLine = TextureManager.Load(GUIStyle.ResolveGUIPath(LineTextureName));

            OnClientRender.DoEveryTime(GraphPanelRender);

            m_rstyle = new Resources.GMAnimCurveAdapter.RenderStyle("ins_animcurve_preview");            
        }

        public override void Destroy()
        {
            base.Destroy();
            // Setting AnimCurve to null after disposing the texture detaches the change handler,
            // so a destroyed gadget is no longer notified.
            m_texLine?.Dispose();
            AnimCurve = null;
        }

        public void SetSource(object _source)
        {
            AnimCurve = _source as Resources.GMAnimCurve;
        }

        public virtual bool ReadOnly { get; set; }

        private void GraphPanelRender(TimeSpan _deltatime, rect _contentArea)
        {
            // With no curve or no channel list nothing is drawn, not even the grid.
            if (AnimCurve?.channels == null)
            {
                return;
            }

            float pts_to_px = this.DPIPixelToScreenConversion;

            Resources.GMAnimCurveAdapter curveAdapter = AnimCurve.adapter<Resources.GMAnimCurveAdapter>();

            curveAdapter.RenderGrid(_contentArea, m_rstyle);

            var visChannels = AnimCurve.channels.Where((_chan) => _chan.visible);
            // The grid is already drawn here, so a curve whose channels are all hidden still shows
            // an empty grid.
            if (!visChannels.Any())
            {
                return;
            }

            var val_range = curveAdapter.GetGraphRange(true, 0.5f);

            // Pads the range by 10% of its size on each end, e.g. min 0 and max 2 give a size of 2
            // and a drawn range of -0.2 to 2.2, so curve extremes do not touch the panel edges.
            float val_range_size = Math.Abs(val_range.max - val_range.min);
            val_range.min -= val_range_size * 0.1f;
            val_range.max += val_range_size * 0.1f;

            foreach (var channel in visChannels)
            {
                var curveChannelAdapter = channel.adapter<Resources.GMAnimCurveChannelAdapter>();
                // Every visible channel shares the same padded range, so the channels stay on a
                // common vertical scale.
                curveChannelAdapter.RenderCurve(_contentArea, val_range.min, val_range.max, pts_to_px, null, m_texLine, 8.0f);
            }
        }
    }
}
