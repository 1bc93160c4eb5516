/*
 * A window background gadget that draws a nine-sprite frame, or a flat quad when no frame is
 * valid. It switches to focus colours and an optional focus frame while its window is active. Init
 * hooks rendering and focus-accept handling and creates FocusFrame, which the focus_* CSS
 * properties read and write straight through, so FocusFrame must exist before any of them is used.
 * Focus is decided on every render by finding the nearest parent Window and comparing it with the
 * active window and that window's focus-parent chain.
 */
using System;
using System.Xml;

using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets
{
    public class WindowFrame : GUIBase, IGadget, IImageLoadCompletionListener
    {
        public GUIFrame FocusFrame { get; private set; }

        [CSS("focus_colour", "colour of frame when the parent window is the active window")]
        public Colour FocusColour { get; set; }

        [CSS("corner_colours", "Colour values for the 4 corners for a rectangle (used to fade colours in)")]
        public Colour[] CornerColours { get; set; }

        [CSS("focus_corner_colours", "Focus Colour values for the 4 corners for a rectangle (used to fade colours in)")]
        public Colour[] FocusCornerColour { get; set; }

        [CSS("focus_position", "9 rectangle Sizes used when the parent window is the active window")]
        public irect[] FocusFrameSizes { get { return FocusFrame.Sizes; } set { FocusFrame.Sizes = value; } }

        [CSS("focus_frame_options", "Options on how to render the 9 sprite frame when the parent window is the active window")]
        public eGUIFrame FocusFrameFlags { get { return FocusFrame.FrameFlags; } set { FocusFrame.FrameFlags = value; } }

        [CSS("focus_frame_name", "Name of image to use for the 9 sprite frame when the parent window is the active window")]
        public string FocusFrameName { get { return FocusFrame.FrameName; } set { FocusFrame.FrameName = GUIStyle.ResolveGUIPath(value); } }

        [CSS("focus_frame_only", "only the focus frame is rendered when focused")]
        public bool FocusFrameOnly { get; set; }

        public WindowFrame()
            : base("window_frame")
        {
            Init();
        }

        public WindowFrame(string _type)
            : base(_type)
        {
            Init();
        }

        private void Init()
        {
            OnRender.DoEveryTime(this.WindowFrame_Render);
            OnFocusAccept.DoEveryTime(AcceptFlow);
            FocusFrame = new GUIFrame();
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<WindowFrame>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<WindowFrame>(this, _node, _instance, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }

        /// <summary>
        /// Accepting focus forwards to the nearest parent window's Accept; with no parent window it
        /// does nothing.
        /// </summary>
        private void AcceptFlow()
        {
            Window parent = GetParentWindow();
            if (parent != null)
                parent.Accept();
        }

        private void WindowFrame_Render(TimeSpan _deltatime, rect _contentArea)
        {
            Colour useContentColour = ContentColour;
            Colour[] useCornerColours = CornerColours;
            bool useFocus = false;
            // Focus is only considered when FocusColour or FocusCornerColour is set, so a focus
            // frame alone is never shown.
            if (FocusColour != null || FocusCornerColour != null)
            {
                if (IDE.WindowManager.ActiveWindow != null)
                {
                    GUIBase parentCheck = parent;
                    Window parentWindow = null;
                    // Climbs to the nearest Window ancestor; if there is none, parentWindow stays
                    // null and neither check below can match.
                    while (parentCheck != null && parentWindow == null)
                    {
                        parentWindow = parentCheck as Window;
                        parentCheck = parentCheck.parent;
                    }
                    useFocus = (IDE.WindowManager.ActiveWindow == parentWindow);
                    if (!useFocus)
                    {
                        // A window also counts as focused when it appears anywhere in the active
                        // window's FocusParent chain.
                        GUIBase currentFocus = IDE.WindowManager.ActiveWindow.FocusParent;
                        while (currentFocus != null)
                        {
                            if (currentFocus == parentWindow)
                            {
                                useFocus = true;
                                break;
                            }
                            currentFocus = currentFocus.FocusParent;
                        }
                    }

                    if (useFocus)
                    {
                        // These two values feed only the quad fallback below; the frame path picks
                        // its colours separately.
                        useContentColour = FocusColour;
                        useCornerColours = FocusCornerColour;
                    }
                }
            }

            if (Frame.Valid)
            {
                float dpiPixelToScreenConversion = DPIPixelToScreenConversion;
                if (useFocus)
                {
                    // An invalid focus frame falls back to the normal frame, tinted with
                    // FocusColour when it is set and with ContentColour otherwise.
                    GUIFrame focusFrame = FocusFrame.Valid ? FocusFrame : Frame;
                    Colour frameColour = (FocusColour != null) ? FocusColour : ContentColour;
                    
                    focusFrame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, frameColour,
                                            dpiPixelToScreenConversion, null, null);
                    // Rendering stops after the focus frame when it is just the normal frame or
                    // FocusFrameOnly is set. Otherwise the normal frame is drawn after it with
                    // ContentColour.
                    if (focusFrame == Frame || FocusFrameOnly)
                        return;
                }
                Frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, ContentColour,
                    dpiPixelToScreenConversion, null, null);
            }
            else
            {
                // Corner colours give a per-corner gradient quad and take priority over the single
                // content colour.
                if (useCornerColours != null)
                    Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, useCornerColours);
                else
                    Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, useContentColour);
            }
        }
    }
}
