/*
 * Draws a progress bar from two child gadgets: a bar that paints the fill, and a frame element
 * that renders its own styled content. ProgressBar forwards ProgressValue and the two child style
 * names to these children. The bar keeps the value in the range 0 to 1 and requests a redraw when
 * it changes. Layout loading and saving go through LayoutManager, with the child style names
 * written as extra attributes.
 */
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    public class ProgressBar_Bar : GUIBase
    {
        /// <summary>
        /// Fraction filled, kept between 0 and 1 by the ProgressValue setter.
        /// </summary>
        protected float m_progressValue = 0.0f;

        [CSS("background_colour", "Style applied to frame element")]
        public Colour BackgroundColour { get; set; }

        [CSS("corner_colours", "Colour values for the 4 corners for a rectangle (used to fade colours in)")]
        public Colour[] CornerColours { get; set; }

        [CSS("do_cutout", "True to cut out the progress from the right side of the frame")]
        public bool DoCutout { get; set; }

        public float ProgressValue
        {
            get { return m_progressValue; }
            set
            {
                // The raw value is compared before clamping. Setting 1.5 when the value is already
                // 1.0 still assigns, but the clamped result is 1.0 again.
                if (m_progressValue != value)
                {
                    m_progressValue = MathHelper.Clamp(value, 0.0f, 1.0f);
                    RequireRender = true;
                }
            }
        }

        public ProgressBar_Bar()
        {
            DoCutout = true;
            BackgroundColour = new Colour("#FF181818");
            StyleName = "progressbar_bar";

            OnRender.DoEveryTime(ProgressBar_BarRender);
        }

        /// <summary>
        /// Paints the background over the whole area, then the fill only when progress is above
        /// zero. A valid Frame takes precedence, then CornerColours, then a non-zero ContentColour.
        /// With none of these, only the background shows.
        /// </summary>
        protected void ProgressBar_BarRender(System.TimeSpan _deltatime, rect _contentArea)
        {
            Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, BackgroundColour);
            if (m_progressValue > 0)
            {
                if (Frame.Valid)
                {
                    List<rect> clipFrame = new List<rect>();
                    if (DoCutout)
                    {
                        // The clip covers the unfilled right part. With a width of 200 and
                        // progress 0.25, it starts at x + 50 and is 150 wide, so the frame shows
                        // only the left quarter.
                        clipFrame.Add(new rect
                        (
                            _contentArea.x + _contentArea.w*m_progressValue,
                            _contentArea.y,
                            _contentArea.w*(1 - m_progressValue),
                            _contentArea.h, true
                        ));
                    }

                    // The frame is always rendered at full width. Without DoCutout the clip list
                    // is empty, so the whole frame draws whatever the progress is.
                    Frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, ContentColour,
                        DPIPixelToScreenConversion, clipFrame);
                }
                else if (CornerColours != null)
                {
                    // Corner colours are stretched across only the filled width.
                    Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w*m_progressValue, _contentArea.h,
                        CornerColours);
                }
                else if (ContentColour != null && ContentColour.Value != 0)
                {
                    Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w*m_progressValue, _contentArea.h,
                        ContentColour);
                }
            }
        }
    }

    public class ProgressBar : GUIBase, IGadget
    {
        /// <summary>
        /// Both children are created in the constructor, so the style-name and progress properties
        /// can rely on them.
        /// </summary>
        protected ProgressBar_Bar m_barElement;
        protected GUIBase m_frameElement;

        [CSS("bar_style", "Style applied to bar element")]
        public string BarElement_StyleName
        {
            get { return m_barElement.StyleName; }
            set { m_barElement.StyleName = value; }
        }

        [CSS("frame_style", "Style applied to frame element")]
        public string FrameElement_StyleName
        {
            get { return m_frameElement.StyleName; }
            set { m_frameElement.StyleName = value; }
        }

        public virtual float ProgressValue
        {
            get { return m_barElement.ProgressValue; }
            set { m_barElement.ProgressValue = value; }
        }

        public ProgressBar()
            : base("progress_bar")
        {
            m_barElement = new ProgressBar_Bar();
            m_frameElement = new GUIBase();
            m_frameElement.StyleName = "progressbar_frame";
            StyleName = "progressbar";

            // The bar is added before the frame.
            AddChildGadget(m_barElement);
            AddChildGadget(m_frameElement);

            m_frameElement.OnRender.DoEveryTime(m_frameElement.RenderContent);

            OnRender.DoEveryTime(RenderContent);
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<ProgressBar>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<ProgressBar>(this, _node, _instance);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            // Attribute names match the CSS keys of the style-name properties.
            node.SetAttribute("bar_style", BarElement_StyleName);
            node.SetAttribute("frame_style", FrameElement_StyleName);

            return node;
        }
    }
}
