/*
 * Builds a frame gadget around an optional label and an optional icon, each created as a
 * sub-gadget only when a property first needs it and destroyed when its caption or path is
 * cleared. Whenever both exist, their style names carry "_with_icon" and "_with_label" suffixes,
 * which are stripped again when the partner goes away. Every render draws the frame in
 * ContentColour with rectangles cut out around the label, the icon or both, as CutOutMode selects.
 * With AutoHeight or AutoWidth on and a label present, the label's font and layout events resize
 * the gadget from the measured text plus the label's margins. SaveIconAndName writes the label and
 * icon state back out as XML attributes.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets
{
    public class LabelAndIconCollection : GUIBase
    {
        private bool m_autoHeight = false;
        private bool m_autoWidth = false;

        protected Label m_label;
        protected Image m_image;
        /// <summary>
        /// Fixed by the constructor; decides whether the label and icon are added through
        /// AddChildGadget (true) or AddGadget (false).
        /// </summary>
        protected bool m_clip;

        [CSS("auto_height", " automatically set the gadget height from the label font ", eCSSMode.Style)]
        public bool AutoHeight
        {
            get
            {
                return m_autoHeight;
            }
            set
            {
                // Callbacks follow the combined AutoSize flag, not this one flag: with AutoWidth
                // already true, turning AutoHeight on leaves before == after == true, so nothing
                // is attached a second time. With no label yet nothing is hooked here, and
                // CreateLabel attaches later instead.
                bool before = AutoSize;
                m_autoHeight = value;
                if (before != AutoSize && m_label != null)
                {
                    if (AutoSize)
                    {
                        AttachAutoSizeCallbacks();
                    }
                    else
                    {
                        RemoveAutoSizeCallbacks();
                    }
                }
            }
        }

        [CSS("auto_width", " automatically set the gadget width from the label font ", eCSSMode.Style)]
        public bool AutoWidth
        {
            get
            {
                return m_autoWidth;
            }
            set
            {
                // Same transition check as AutoHeight, so the label callbacks are registered at
                // most once however the two flags are combined.
                bool before = AutoSize;
                m_autoWidth = value;
                if (before != AutoSize && m_label != null)
                {
                    if (AutoSize)
                    {
                        AttachAutoSizeCallbacks();
                    }
                    else
                    {
                        RemoveAutoSizeCallbacks();
                    }
                }
            }
        }

        public bool AutoSize
        {
            get
            {
                return m_autoHeight || m_autoWidth;
            }
        }

        public Label LabelGadget
        {
            get
            {
                return m_label;
            }
        }

        public Image IconGadget
        {
            get
            {
                return m_image;
            }
        }

        [CSS("cutout", "cutout the group frame around either the label, icon, both or the encompassing area of both")]
        public eCutOutMode CutOutMode
        {
            get;
            set;
        }

        /// <summary>
        /// Reads as "" while no label gadget exists; writing goes through UpdateLabel, which may
        /// create or destroy the label.
        /// </summary>
        [CSS("name", "name displayed in collection")]
        public string Label
        {
            get
            {
                if (m_label == null) return "";
                return m_label.Caption;
            }
            set
            {
                UpdateLabel(value, false);
            }
        }

        [CSS("localise_name", "The localisation entry that holds the string for the label caption")]
        public string LocalisedLabel
        {
            get
            {
                if (m_label == null) return "";
                return m_label.LocalisationCaption;
            }
            set
            {
                UpdateLabel(value, true);
            }
        }

        [CSS("feature_flag")]
        public string FeatureFlag { get; set; }

        /// <summary>
        /// Writes are dropped while no label exists, so the caption has to be set before the
        /// arguments; the getter gives null in that case.
        /// </summary>
        [CSS("localise_arguments", "an array of string parameters to be formatted into the localisation string")]
        public string[] LocalisationArguments
        {
            get
            {
                if (m_label == null) return null;
                return m_label.LocalisationArguments;
            }
            set
            {
                if (m_label != null)
                {
                    m_label.LocalisationArguments = value;
                }
            }
        }

        public FontTTF LabelFont
        {
            get
            {
                return (m_label == null ? null : m_label.Font);
            }
        }

        [CSS("icon", "icon displayed in collection")]
        public string Icon
        {
            get
            {
                if (m_image == null) return "";
                return m_image.ImagePath;
            }
            set
            {
                // A null or "" value destroys an existing icon and strips "_with_icon" from the
                // label; a non-empty value with no icon creates one; otherwise the existing icon
                // is kept.
                bool cache = value != null && value != "";

                if (!cache && m_image != null)
                {
                    // get rid of it:
                    m_image.Destroy();
                    m_image = null;
                    // The suffix test keeps a label style that never got "_with_icon" from losing
                    // its last ten characters.
                    if (m_label != null && m_label.StyleName.EndsWith("_with_icon"))
                    {
                        m_label.StyleName = m_label.StyleName.Remove(m_label.StyleName.Length - "_with_icon".Length);
                    }
                }
                else if (cache && m_image == null)
                {
                    // create:
                    CreateImageGadget();
                }

                // Only a non-empty path gets here with an image, since an empty value has either
                // destroyed the image or never had one.
                if (m_image != null)
                {
                    m_image.ImagePath = value;
                }
            }
        }

        [CSS("font_icon", "the font icon to display")]
        public IconTTF FontIcon
        {
            get
            {
                return m_image?.FontIcon;
            }
            set
            {
                // Null is ignored, so assigning null never removes the icon gadget; removal only
                // happens through Icon.
                if (value == null)
                    return;
                if (m_image == null)
                    CreateImageGadget();
                m_image.FontIcon = value;
            }
        }

        public string FontImagePath
        {
            set
            {
                // A string that IconTTF.FromString accepts becomes a font icon; any other text is
                // treated as an image path. An empty value makes the FontIcon assignment a no-op
                // and lets Icon = null destroy the image.
                if (!string.IsNullOrEmpty(value))
                {
                    IconTTF icon = IconTTF.FromString(value);
                    if (icon != null)
                    {
                        FontIcon = icon;
                    }
                    else
                    {
                        Icon = value;
                    }
                }
                else
                {
                    FontIcon = null;
                    Icon = null;
                }
            }
        }

        [CSS("vector_icon_size", "the size of the vector icon")]
        public GUIMeasurement VectorIconSize
        {
            get
            {
                return m_image?.VectorIconSize;
            }
            set
            {
                // The icon is created on demand even for a null value, so applying this from a
                // style alone produces an icon gadget; the later null check guards against an
                // override of CreateImageGadget that leaves m_image unset.
                if (m_image == null) CreateImageGadget();
                if (m_image != null)
                {
                    m_image.VectorIconSize = value;
                }
            }
        }

        [CSS("image_padding", "image padding left top right bottom")]
        public GUIMeasurement[] ImagePadding
        {
            get
            {
                return m_image?.ImagePadding;
            }
            set
            {
                if (m_image == null) CreateImageGadget();
                if (m_image != null)
                {
                    m_image.ImagePadding = value;
                }
            }
        }

        [CSS("icon_flags", "Icon image flags.")]
        public eImageFlags IconFlags
        {
            // Reports None rather than creating an icon when there is none.
            get
            {
                if (m_image != null)
                {
                    return m_image.ImageFlags;
                }
                return eImageFlags.None;
            }
            set
            {
                if (m_image == null) CreateImageGadget();
                if (m_image != null)
                {
                    m_image.ImageFlags = value;
                }
            }
        }

        [CSS("icon_render_flags", "Icon render flags.")]
        public eTextureRenderFlags IconRenderFlags
        {
            get
            {
                if (m_image != null)
                {
                    return m_image.RenderFlags;
                }

                return eTextureRenderFlags.None;
            }
            set
            {
                if (m_image == null) CreateImageGadget();
                if(m_image != null)
                {
                    m_image.RenderFlags = value;
                }
            }
        }

        /// <summary>
        /// Both defaults are assigned to the new sub-gadget first and then overwritten by a name
        /// built from this gadget's StyleName.
        /// </summary>
        [CSS("default_label_style", "Style applied to button when it is pressed")]
        public string DefaultLabelStyle { get; set; }

        [CSS("default_icon_style", "Style applied to button when it is pressed")]
        public string DefaultIconStyle { get; set; }

        /// <summary>
        /// Must only be called while m_image is null, because it assigns a fresh Image without
        /// destroying an old one. Example: with StyleName "panel" and a label already present, the
        /// icon ends as "panel_icon_with_label" and the label as "panel_label_with_icon".
        /// </summary>
        protected virtual void CreateImageGadget()
        {
            m_image = new Image();
            m_image.HandleMouseEvents = false;
            if (m_clip)
            {
                AddChildGadget(m_image);
            }
            else
            {
                AddGadget(m_image);
            }
            m_image.StyleName = DefaultIconStyle;
            // make sure we're using the default style for the states that BaseGadget explicitly defines:
            m_image.StyleName = StyleName + "_icon";
            // increment to a different style if necessary
            if (m_label != null)
            {
                m_image.StyleName = m_image.StyleName + "_with_label";
                m_label.StyleName = m_label.StyleName + "_with_icon";
            }
        }

        /// <summary>
        /// The flags are applied before SetFrame, and frame 0 of the given image is used.
        /// </summary>
        public void SetIconImage(ImageRef _img, eImageFlags _flags, eTextureRenderFlags _renderFlags = eTextureRenderFlags.None)
        {
            // make the icon if we haven't got one already
            if (m_image == null) CreateImageGadget();

            if (m_image != null)
            {
                m_image.ImageFlags = _flags;
                m_image.RenderFlags = _renderFlags;
                m_image.SetFrame(_img, 0);
            }
        }

        public LabelAndIconCollection(string _type, bool clip = false)
            : base(_type)
        {
            DefaultLabelStyle = "collection_label";
            DefaultIconStyle = "collection_icon";
            // The frame render callback runs on every render of this gadget.
            OnRender.DoEveryTime(CollectionFrame_Render);
            m_clip = clip;
        }

        protected void CollectionFrame_Render(TimeSpan _deltatime, rect _renderArea)
        {
            // A colour value of 0 skips both the cutout work and the frame draw.
            if (ContentColour.Value != 0)
            {
                List<rect> cutouts = new List<rect>(); ;
                // handle the cutout:
                if (CutOutMode != eCutOutMode.None)
                {
                    // make a list of the actual gadgets if we aren't encompassing them:
                    List<GUIBase> encompassing = new List<GUIBase>();

                    // add the icon cutout:
                    if (m_image != null && CutOutMode != eCutOutMode.Label)
                    {
                        encompassing.Add(m_image);    // add to encompassing
                        if (CutOutMode != eCutOutMode.LabelAndIconEncompassing)
                        {
                            AddCutOut(new List<GUIBase>() { m_image }, cutouts, _renderArea.x, _renderArea.y);
                        }
                    }

                    // add the label cutout:
                    if (m_label != null && CutOutMode != eCutOutMode.Icon)
                    {
                        encompassing.Add(m_label);    // add to encompassing
                        if (CutOutMode != eCutOutMode.LabelAndIconEncompassing)
                        {
                            AddCutOut(new List<GUIBase>() { m_label }, cutouts, _renderArea.x, _renderArea.y);
                        }
                    }

                    // add encompassing cutout:
                    if (CutOutMode == eCutOutMode.LabelAndIconEncompassing)
                    {
                        AddCutOut(encompassing, cutouts, _renderArea.x, _renderArea.y);
                    }
                }

                // and render it:
                Frame.RenderFrame(_renderArea.x, _renderArea.y, _renderArea.w, _renderArea.h,
                    ContentColour, DPIPixelToScreenConversion,
                    cutouts);
            }
        }

        /// <summary>
        /// The first two bounds start at float.MaxValue and the last two at float.MinValue, the
        /// usual seed for a running minimum and maximum. Bounds are measured with zero offset and
        /// then shifted by the render area origin, so cutouts line up with where the frame is
        /// drawn.
        /// </summary>
        protected void AddCutOut(List<GUIBase> _gadgets, List<rect> _cutouts, float _offsetX, float _offsetY)
        {
            float[] bounds = { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
            GUILayout.CalculateBounds(_gadgets, eGUIArea.Margin, bounds, 0.0f, 0.0f);
            _cutouts.Add(new rect(
                bounds[0] + _offsetX,
                bounds[1] + _offsetY,
                bounds[2] + _offsetX,
                bounds[3] + _offsetY,
                false
            ));
        }

        /// <summary>
        /// Attribute names match the CSS keys of the properties they come from, so a saved node can
        /// be read back through the same properties.
        /// </summary>
        public void SaveIconAndName(XmlElement _node)
        {
            string label = this.Label;
            string localised_label = LocalisedLabel;
            string icon = Icon;

            _node.SetAttribute("localise_name", localised_label);
            _node.SetAttribute("name", label);
            _node.SetAttribute("icon_flags", IconFlags.ToString());
            _node.SetAttribute("icon_render_flags", IconRenderFlags.ToString());

            // save localised arguments:
            if (m_label != null && m_label.LocalisationArguments != null && m_label.LocalisationArguments.Length > 0)
            {
                // Arguments are joined as a quoted list: {"a","b"} becomes "['a','b']" and a
                // single "x" becomes "['x']". The loop stops one short so the last item closes the
                // bracket without a trailing comma.
                String localised_arg = "[";
                for (int i = 0; i < m_label.LocalisationArguments.Length - 1; ++i)
                {
                    localised_arg += String.Format("'{0}',", m_label.LocalisationArguments[i]);
                }
                localised_arg += String.Format("'{0}']", m_label.LocalisationArguments[m_label.LocalisationArguments.Length - 1]);


                _node.SetAttribute("localise_arguments", localised_arg);
            }

            // The icon path has the default GUI path stripped and is then collapsed to the
            // current_skin macro form; a missing font icon or vector size is written as "".
            _node.SetAttribute("icon", (icon == null ? "" : MacroExpansion.Collapse("current_skin", GUIStyle.StripDefaultGUIPath(icon))));           
            _node.SetAttribute("font_icon", FontIcon?.ToString() ?? "");
            _node.SetAttribute("vector_icon_size", VectorIconSize?.ToString() ?? "");
        }

        /// <summary>
        /// Lists whichever of the label and icon gadgets exist, so that saving the collection's
        /// children can leave them out; their state is written as attributes by SaveIconAndName
        /// instead.
        /// </summary>
        protected virtual List<GUIBase> SaveIgnoreList()
        {
            List<GUIBase> ignore = new List<GUIBase>();
            // make sure we don't store the icon or label data as officially part of the collection
            if (m_image != null)
            {
                ignore.Add(m_image);
            }

            if (m_label != null)
            {
                ignore.Add(m_label);
            }
            return ignore;
        }

        /// <summary>
        /// Replaces m_label unconditionally, so callers such as UpdateLabel check for null first.
        /// Style naming mirrors CreateImageGadget. Auto-size is attached here because the
        /// AutoHeight and AutoWidth setters skip attaching while no label exists.
        /// </summary>
        public virtual void CreateLabel()
        {
            // make the name label if we haven't got one already
            m_label = new Label();
            if (m_clip)
            {
                AddChildGadget(m_label);
            }
            else
            {
                AddGadget(m_label);
            }
            m_label.StyleName = DefaultLabelStyle;
            // make sure we're using the default style for the states that BaseGadget explicitly defines:
            m_label.StyleName = StyleName + "_label";
            // increment to a different style if necessary
            if (m_image != null)
            {
                m_image.StyleName = m_image.StyleName + "_with_label";
                m_label.StyleName = m_label.StyleName + "_with_icon";
            }
            if(AutoSize)
            {
                AttachAutoSizeCallbacks();
            }
        }

        protected void UpdateLabel(string _caption, bool _localised)
        {
            // An empty caption destroys the label only when it clears the same kind of caption the
            // label currently holds. Example: a label holding localisation key "k" survives Label
            // = "" (_localised false, localised true) and just gets Caption = "", while
            // LocalisedLabel = "" destroys it.
            bool cache = _caption != null && _caption != "";
            if (!cache && m_label != null)
            {
                // string is empty - cull the gadget
                bool localised = m_label.LocalisationCaption != null && m_label.LocalisationCaption != "";
                if (_localised == localised)
                {
                    // get rid of it:
                    m_label.Destroy();
                    m_label = null;
                    // remove suffix if necessary and return to normal state
                    if (m_image != null && m_image.StyleName.EndsWith("_with_label"))
                    {
                        m_image.StyleName = m_image.StyleName.Remove(m_image.StyleName.Length - "_with_label".Length);
                    }
                }
            }
            else if (cache && m_label == null)
            {
                // create:
                CreateLabel();
            }

            // Reached after creation, or with an empty caption when the label was kept because the
            // caption kinds differed.
            if (m_label != null)
            {
                if(_localised)
                {
                    m_label.LocalisationCaption = _caption;
                }
                else
                {
                    m_label.Caption = _caption;
                }
            }
        }

        /// <summary>
        /// Requires a label. The size is computed once straight away, so the gadget matches the
        /// current font without waiting for a font or layout event.
        /// </summary>
        protected void AttachAutoSizeCallbacks()
        {
            m_label.OnFontChanged.DoEveryTime(UpdateAutoSize_FontChanged);
            m_label.OnLayoutUpdate.DoEveryTime(UpdateAutoSize_LayoutChanged);
            UpdateAutoSize();
        }

        protected void RemoveAutoSizeCallbacks()
        {
            // Removal needs the same method groups that AttachAutoSizeCallbacks registered.
            m_label.OnFontChanged.Remove(UpdateAutoSize_FontChanged);
            m_label.OnLayoutUpdate.Remove(UpdateAutoSize_LayoutChanged);
        }
        
        protected void UpdateAutoSize_FontChanged(FontTTF _font)
        {
            UpdateAutoSize();
        }

        protected void UpdateAutoSize_LayoutChanged(bool _updated, rect _content, rect _clip)
        {
            // Layout callbacks without an actual update are ignored.
            if(_updated)
            {
                UpdateAutoSize();
            }
        }

        /// <summary>
        /// Height starts as the font height. With AutoWidth on, MeasureString overwrites it with
        /// the measured text height, which AutoHeight then uses as well. Example: text 80 wide with
        /// left and right margins of 4 each gives a Width of 88 pixels. Width and Height are only
        /// replaced when the pixel value differs, so repeated callbacks with an unchanged
        /// measurement leave the existing measurement in place.
        /// </summary>
        protected void UpdateAutoSize()
        {
            FontTTF fontTTF = m_label.Font;
            if(fontTTF != null)
            {
                float conversion = DPIPixelToScreenConversion;
                FontTTFforDPI font = fontTTF.FontForCurrentDPI();
                float height = font.FontHeight;
                if(AutoWidth)
                {
                    float width = 0.0f;
                    font.MeasureString(Label, out width, out height);
                    float totalWidth = width + GUILayout.CalculateValue(conversion, m_label.MarginLeft, 0, 0, 1.0f) + GUILayout.CalculateValue(conversion, m_label.MarginRight, 0, 0, 1.0f);
                    if (Width == null || !Width.Equals(totalWidth, eGUIMeasurementMode.Pixel))
                    {
                        Width = new GUIMeasurement(totalWidth, eGUIMeasurementMode.Pixel);
                    }
                }

                if (AutoHeight)
                {
                    float totalHeight = height + GUILayout.CalculateValue(conversion, m_label.MarginTop, 0, 0, 1.0f) + GUILayout.CalculateValue(conversion, m_label.MarginBottom, 0, 0, 1.0f);
                    if (Height == null || !Height.Equals(totalHeight, eGUIMeasurementMode.Pixel))
                    {
                        Height = new GUIMeasurement(totalHeight, eGUIMeasurementMode.Pixel);
                    }
                }
            }
        }
    }
}
