/*
 * Shows a hover tooltip window for a gadget and decides when to show and hide it. AttachToGadget
 * hooks the gadget's tooltip mouse-over event. While the mouse hovers, a per-frame pre-process
 * handler clears ToolTipInfo.MouseIsOver and adds elapsed milliseconds to its Timer. A post-input
 * handler then hides the tooltip after a frame with no mouse-over, or creates one once Timer
 * exceeds the gadget's ToolTipShowDelay. Each layout pass places the window beside the mouse,
 * moved left or up to stay inside the window area, and ToolTipInfo forwards text edits to a live
 * tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Styles;
using SolbeTec.Timers;

namespace SolbeTec.GUI.Gadgets;

public class ToolTip : GUIBase
{
    /// <summary>
    /// The caption label stays in the panel at all times; the description label is added to or
    /// removed from the panel depending on whether it has text.
    /// </summary>
    private readonly Label m_captionLabel = new();
    private readonly Label m_descriptionLabel = new();

    /// <summary>
    /// Raised with true when the tooltip is activated, and with false once it is fully hidden,
    /// which comes after the fade-out when one plays; CreateToolTip destroys the tooltip on false.
    /// </summary>
    public WeakEventStruct<ButtonStateChange> OnActiveStateChange = new();
    /// <summary>
    /// Set by CreateToolTip. It picks the desktop the window is added to, and it is the anchor for
    /// placement while a timed fade is running.
    /// </summary>
    protected GUIBase m_attachedGadget;
    /// <summary>
    /// The running fade-in or fade-out. Its completion callback clears it, and any recorded
    /// animation is aborted before a new one starts.
    /// </summary>
    private AnimationSequence m_fadeanim;

    /// <summary>
    /// Becomes true in ActivateToolTip and false only when deactivation completes, so during a
    /// fade-out the tooltip still counts as showing.
    /// </summary>
    private bool m_showing;
    /// <summary>
    /// True while a tip made by the static ActivateToolTip waits for its fade timer; layout then
    /// anchors to the gadget instead of the mouse.
    /// </summary>
    private bool m_fading;
    private StackPanel m_panel;

    private string m_captionStyleName = "tooltip_label";
    private string m_descriptionStyleName = "tooltip_label_description";

    /// <summary>
    /// True when the tooltip is placed to the left of its anchor point; it selects the mirrored
    /// label styles and the off-screen render path.
    /// </summary>
    protected bool m_flipHorizontal;
    /// <summary>
    /// Created in post-layout only while flipped and sized to the tooltip; disposed on deactivation
    /// and on Destroy.
    /// </summary>
    protected Graphics.TextureRef m_renderTarget;

    public bool IsShowing => m_showing;
    
    [CSS("show_fadein_animation", "whether tis tooltip has a fade-in animation", eCSSMode.Style)]
    public bool ShowAnimation { get; set; }
    
    [CSS("animation_in", "The animation to optionally show", eCSSMode.Style)]
    public string AnimationIn { get; set; }
    
    [CSS("animation_out", "The animation to optionally show", eCSSMode.Style)]
    public string AnimationOut { get; set; }

    [CSS("mouse_xoffset", "the x offset for the top left corner of the tool tip from the mouse position", eCSSMode.Style)]
    public GUIMeasurement MouseXOffset { get; set; }
    
    [CSS("mouse_yoffset", "the y offset for the top left corner of the tool tip from the mouse position", eCSSMode.Style)]
    public GUIMeasurement MouseYOffset { get; set; }

    [CSS("auto_resize", "Automatically resize the tooltip to fit the content", eCSSMode.Style)]
    public bool ResizeWithLabel { get; set; }
    
    [CSS("wrap_width", "fixed width wrapped text", eCSSMode.Style)]
    public GUIMeasurement WrapWidth { get; set; }

    public bool IsMouseOver { get; protected set; }

    /// <summary>
    /// Resizing the label raises its OnResize, which refits the whole tooltip through
    /// ToolTip_OnLabelResize when ResizeWithLabel is set.
    /// </summary>
    public string Caption
    {
        get => m_captionLabel.Caption;
        set
        {
            m_captionLabel.Caption = value;
            m_captionLabel.ResizeToText();
        }
    }

    public string LocalisationCaption
    {
        get => m_captionLabel.LocalisationCaption;
        set
        {
            m_captionLabel.LocalisationCaption = value;
            m_captionLabel.ResizeToText();
        }
    }

    public string[] LocalisationArguments
    {
        get => m_captionLabel.LocalisationArguments;
        set
        {
            m_captionLabel.LocalisationArguments = value;
            m_captionLabel.ResizeToText();
        }
    }

    /// <summary>
    /// Looked up on each caption change so that the hotkey's key combination can be appended to the
    /// caption.
    /// </summary>
    public string HotkeyName { get; set; }
    
    /// <summary>
    /// Does nothing until m_panel exists, which the constructor's SetupLayout call ensures. Empty
    /// text takes the label out of the panel, and non-empty text puts it back in.
    /// </summary>
    public string Description
    {
        get => m_descriptionLabel.Caption;
        set
        {
            // With no panel, the text is not stored either.
            if (m_panel == null) return;
            m_descriptionLabel.Caption = value;
            if (string.IsNullOrEmpty(value))
            {
                if (m_descriptionLabel.parent == null) return;
                m_panel.RemoveGadget(m_descriptionLabel);
            }
            else
            {
                if (m_descriptionLabel.parent == null)
                {
                    // Removing before adding keeps exactly one resize registration, even if the
                    // label is re-added several times.
                    m_descriptionLabel.OnResize.Remove(ToolTip_OnLabelResize);
                    m_descriptionLabel.OnResize.DoEveryTime(ToolTip_OnLabelResize);
                    m_panel.AddChildGadget(m_descriptionLabel);
                }
            }

            m_descriptionLabel.ResizeToText();
        }
    }

    /// <summary>
    /// Same add and remove rules as Description, applied to the localised text.
    /// </summary>
    public string LocalisationDescription
    {
        get => m_descriptionLabel.LocalisationCaption;
        set
        {
            if (m_panel == null) return;
            m_descriptionLabel.LocalisationCaption = value;
            if (string.IsNullOrEmpty(value))
            {
                if (m_descriptionLabel.parent == null) return;
                m_panel.RemoveGadget(m_descriptionLabel);
            }
            else
            {
                if (m_descriptionLabel.parent == null)
                {
                    m_descriptionLabel.OnResize.Remove(ToolTip_OnLabelResize);
                    m_descriptionLabel.OnResize.DoEveryTime(ToolTip_OnLabelResize);
                    m_panel.AddChildGadget(m_descriptionLabel);
                }
            }

            m_descriptionLabel.ResizeToText();
        }
    }

    /// <summary>
    /// The base name is kept here because flipping switches the label to the name plus "_mirrored"
    /// and needs the base name to switch back.
    /// </summary>
    [CSS("caption_style", "Caption label stylename", eCSSMode.Style)]
    public string CaptionStyleName
    {
        get => m_captionStyleName;
        set
        {
            m_captionStyleName = value;
            m_captionLabel.StyleName = value;
        }
    }

    [CSS("description_style", "Description label stylename", eCSSMode.Style)]
    public string DescriptionStyleName
    {
        get => m_descriptionStyleName;
        set
        {
            m_descriptionStyleName = value;
            m_descriptionLabel.StyleName = value;
        }
    }
    /// <summary>
    /// When set, ToolTip_PostInput leaves the tooltip visible after the mouse leaves, but it still
    /// stops the per-frame tracking.
    /// </summary>
    protected bool m_freezeTooltip;
    private string m_keyCombo;

    /// <summary>
    /// Starts disabled, which keeps it hidden until ActivateToolTip. SetupLayout(null) builds the
    /// panel with the caption only and applies no tooltip info.
    /// </summary>
    public ToolTip() : base("tooltip")
    {
        AnimationIn = "tooltip_fadein";
        AnimationOut = "tooltip_fadeout";
        StyleName = "tooltip";
        RequestDisabled = true;
        OnLayoutUpdate.DoEveryTime(ToolTip_OnLayoutUpdate);
        OnPostLayoutUpdate.DoEveryTime(ToolTip_OnPostLayoutUpdate);
        OnRender.DoEveryTime(RenderTooltip);
        SetupLayout(null);
    }

    /// <summary>
    /// Renders directly when not flipped or before post-layout has created a target. Otherwise it
    /// renders the content into the target at the origin, then draws the target at the content
    /// area's top-left with the FlipVertical flag.
    /// </summary>
    private void RenderTooltip(TimeSpan _deltatime, rect _contentarea)
    {
        if (!m_flipHorizontal || m_renderTarget == null)
        {
            RenderContent(_deltatime, _contentarea);
            return;
        }

        Graphics.Scene.PushRenderTarget(m_renderTarget);
        RenderContent(_deltatime, new rect(0, 0, m_renderTarget.width , m_renderTarget.height));
        Graphics.Scene.PopRenderTarget();
            
        Graphics.Scene.DrawTexturedQuad(m_renderTarget, new point(_contentarea.x, _contentarea.y) , Graphics.eTextureRenderFlags.FlipVertical);
    }

    /// <summary>
    /// Listeners are cleared first, so destroying raises no further state events. The description
    /// label is destroyed directly whether or not it is currently in the panel.
    /// </summary>
    public override void Destroy()
    {
        OnActiveStateChange.ClearListeners();
        m_renderTarget?.Dispose();
        m_renderTarget = null;
        if (m_descriptionLabel is { Destroyed: false }) m_descriptionLabel.Destroy();
        base.Destroy();
    }
    
    /// <summary>
    /// A second call while the tooltip is showing is ignored. With ShowAnimation,
    /// RenderTargetColour is set to NOALPHA_Black before the fade-in begins.
    /// </summary>
    public virtual void ActivateToolTip()
    {
        if (m_showing)
            return;
        
        if (OnActiveStateChange.HasListeners)
            OnActiveStateChange.Throw(true);
        
        if (RequestDisabled)
        {
            RequestDisabled = false;
            
            if (ShowAnimation)
                RenderTargetColour = Colour.NOALPHA_Black;
        }

        // Adds the tooltip window to the desktop that contains the attached gadget, so
        // CreateToolTip must set m_attachedGadget first.
        int containingDesktopIndex = IDE.WindowManager.FindContainingDesktop(m_attachedGadget);
        IDE.WindowManager.AddWindow(this, false, true, containingDesktopIndex);
        m_showing = true;
        
        if (m_fadeanim != null)
            AnimationManager.Abort(m_fadeanim);
        
        if (ShowAnimation)
        {
            m_fadeanim = AnimationManager.Begin(this,
                AnimationIn,
                () => m_fadeanim = null);
        }
    }

    /// <summary>
    /// When the tooltip is already destroyed, only the render target is released, and m_showing
    /// stays true. An animated hide defers every state change to the fade-out's completion.
    /// </summary>
    public void DeactivateToolTip(bool _withAnim = true)
    {
        if (!m_showing)
            return;
        
        if (m_renderTarget != null)
        {
            m_renderTarget.Dispose();
            m_renderTarget = null;
        }
        
        if (!Destroyed)
        {
            if (m_fadeanim != null)
                AnimationManager.Abort(m_fadeanim);

            // Non-short-circuit & on two bools; both must be true for the animated path.
            if (ShowAnimation & _withAnim)
            {
                m_fadeanim = AnimationManager.Begin(this,
                    AnimationOut,
                    () =>
                    {
                        m_fadeanim = null;
                        m_showing = false;
                        RequestDisabled = true;
                        IDE.WindowManager.RemoveWindow(this);
                        
                        if (OnActiveStateChange.HasListeners)
                            OnActiveStateChange.Throw(false);
                    });
            }
            else
            {
                m_showing = false;
                RequestDisabled = true;
                IDE.WindowManager.RemoveWindow(this);
                
                if (OnActiveStateChange.HasListeners)
                    OnActiveStateChange.Throw(false);
            }
        }
    }

    /// <summary>
    /// Works out the anchor point, then places the tooltip's top-left there. The tooltip flips to
    /// end at the anchor when it would pass the window's right or bottom edge, and it is clamped at
    /// 0.
    /// </summary>
    protected virtual void ToolTip_OnLayoutUpdate(bool _updated, rect _content, rect _clip)
    {
        if (Destroyed)
            return;
        
        float mouseX, mouseY;
        if (!m_fading)
        {
            // The CSS offsets are converted to pixels at the tooltip's DPI scale, and a missing
            // offset counts as 0.
            float dpiScale = DPIPixelToScreenConversion;
            float xoffs = MouseXOffset == null ? 0.0f : GUILayout.CalculateValue(dpiScale, MouseXOffset, 0.0f, 0.0f, 1.0f);
            float yoffs = MouseYOffset == null ? 0.0f : GUILayout.CalculateValue(dpiScale, MouseYOffset, 0.0f, 0.0f, 1.0f);
            
            mouseX = WindowManager.MouseX + xoffs;
            mouseY = WindowManager.MouseY + yoffs;
        }
        else
        {
            // During a timed fade the anchor is the right edge of the gadget's clip rect, at its
            // vertical centre.
            mouseX = m_attachedGadget.AbsoluteClipRect.right;
            mouseY = m_attachedGadget.AbsoluteClipRect.Centre().y;
        }
            
        // Example: window width 1000, tooltip width 200. At mouse x 900, 200+900 exceeds 1000, so
        // left = 700. At mouse x 100, left = 100. A 1200-wide tooltip at x 150 gives -1050, which
        // is clamped to 0.
        bool flipHorizontal = WindowManager.Width < _content.w + mouseX;
        float left = Math.Max(0f, flipHorizontal ? mouseX - _content.w : mouseX);
        float top = Math.Max(0f, WindowManager.Height < _content.h + mouseY ? mouseY - _content.h : mouseY);

        GUIMeasurement newLeft = GUIMeasurement.NativePixels(left);
        GUIMeasurement newTop = GUIMeasurement.NativePixels(top);

        // Runs only when the position changes. Existing layout areas are shifted by the move
        // rather than recomputed, and the flip state is re-checked only here.
        if (!newLeft.Equals(Left) || !newTop.Equals(Top))
        {
            Left = newLeft;
            Top = newTop;
            Layout.AdjustAreaPositions(left - _content.left, top - _content.top);
            
            if (flipHorizontal != m_flipHorizontal)
            {
                m_flipHorizontal = flipHorizontal;
                if (m_flipHorizontal)
                {
                    if (m_captionLabel != null) m_captionLabel.StyleName = CaptionStyleName + "_mirrored";
                    if (m_descriptionLabel != null) m_descriptionLabel.StyleName = DescriptionStyleName + "_mirrored";
                }
                else
                {
                    if (m_captionLabel != null) m_captionLabel.StyleName = CaptionStyleName;
                    if (m_descriptionLabel != null) m_descriptionLabel.StyleName = DescriptionStyleName;
                }
            }
        }
    }

    /// <summary>
    /// While flipped, keeps the render target the same size as the tooltip. It uses the explicit
    /// Width and Height when set, otherwise the relative content rect, and recreates the target
    /// whenever either size differs.
    /// </summary>
    private void ToolTip_OnPostLayoutUpdate(bool _updated, rect _content, rect _clip)
    {
        if (m_flipHorizontal)
        {
            int width = (int)(Width == null ? RelativeContentRect.w : Width.ToPixels(this));
            int height = (int)(Height == null ? RelativeContentRect.h : Height.ToPixels(this));
            
            if (m_renderTarget == null || m_renderTarget.width != width || m_renderTarget.height != height)
            {
                m_renderTarget?.Dispose();
                m_renderTarget = Graphics.TextureManager.CreateRenderTarget(new ImageRef(width, height));
            }
        }
    }

    /// <summary>
    /// Refits the tooltip to its labels only when ResizeWithLabel is set. The panel is updated
    /// first so that the children's areas are current.
    /// </summary>
    protected void ToolTip_OnLabelResize(GUIMeasurement[] _anchors, GUIMeasurement _width, GUIMeasurement _height)
    {
        if (!ResizeWithLabel) return;

        // Holds min x, min y, max x and max y, seeded with opposite extremes so that
        // CalculateBounds can widen them over each label's margin area.
        float[] sizes = { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
        bool descriptionUsed = !string.IsNullOrEmpty(m_descriptionLabel.Caption);
        
        List<GUIBase> childGadgets = new List<GUIBase>{m_captionLabel};
        EarlyUpdateChildGadget(m_panel, true, true);
        
        if (descriptionUsed)
            childGadgets.Add(m_descriptionLabel);

        GUILayout.CalculateBounds(childGadgets, eGUIArea.Margin, sizes, 0.0f, 0.0f);

        // Example: caption spanning x 10 to 110 and description spanning x 10 to 150 gives a width
        // of 150 - 10 = 140.
        GUIMeasurement w = new GUIMeasurement(sizes[2] - sizes[0], eGUIMeasurementMode.Pixel);
        GUIMeasurement h = new GUIMeasurement(sizes[3] - sizes[1], eGUIMeasurementMode.Pixel);

        Resize(Content, w, h);
    }

    /// <summary>
    /// Builds a full-size top-to-bottom stack panel holding the caption. When info is given, it
    /// also applies wrapping, hotkey text and the info's captions and descriptions.
    /// </summary>
    public virtual void SetupLayout(ToolTipInfo _info)
    {
        m_captionLabel.StyleName = CaptionStyleName;
        m_captionLabel.OnResize.DoEveryTime(ToolTip_OnLabelResize);
        m_descriptionLabel.StyleName = DescriptionStyleName;

        m_panel = new StackPanel
        {
            StackOrder = eStackOrder.TopToBottom,
            Width = GUIMeasurement.Percentage(100),
            Height = GUIMeasurement.Percentage(100)
        };
        
        m_panel.AddChildGadget(m_captionLabel);
        AddGadget(m_panel);

        if (_info != null)
        {
            // With a wrap width, the tooltip width is fixed and only its height follows the
            // content, so automatic label-based resizing is switched off.
            if (WrapWidth != null)
            {
                float dpiScale = DPIPixelToScreenConversion;
                Width = GUIMeasurement.NativePixels(WrapWidth.ToPixelsWithSpecificDpi(dpiScale));
                Height = GUIMeasurement.DpiPixels(32);

                float marginLeft = m_captionLabel.MarginLeft?.ToPixelsWithSpecificDpi(dpiScale) ?? 0;
                float marginRight = m_captionLabel.MarginRight?.ToPixelsWithSpecificDpi(dpiScale) ?? 0;

                // Example: wrap width 300 px with caption margins of 8 and 8 gives both labels a
                // width of 284 px.
                m_captionLabel.Width = GUIMeasurement.NativePixels(Width.value - marginLeft - marginRight);
                m_descriptionLabel.Width = GUIMeasurement.NativePixels(m_captionLabel.Width.value);
                
                m_panel.Top = GUIMeasurement.NativePixels(0);
                m_panel.ResizeMode = eStackPanelResizeMode.ResizeHeight;
                m_panel.OnLayoutUpdate.DoEveryTime((bool _updated, rect _contentArea, rect _clipArea) =>
                {
                    // Copies the panel's laid-out height to the tooltip, which starts at 32 DPI
                    // pixels, and only writes it when the height actually differs.
                    if (_updated && Height.ToPixels(this) != _contentArea.h)
                        Height = GUIMeasurement.NativePixels(_contentArea.h);
                });

                ResizeWithLabel = false;

                m_captionLabel.WordWrap = m_captionLabel.SplitWordsOnly = true;
                m_descriptionLabel.WordWrap = m_descriptionLabel.SplitWordsOnly = true;
            }
            
            HotkeyName = _info.HotkeyName;

            // On each caption change, appends " (combo)" once. Example: "Save" with combo Ctrl+S
            // becomes "Save (Ctrl+S)". The append changes the caption again, and the Contains
            // check stops any repeat.
            m_captionLabel.OnValueChanged.DoEveryTime(_ =>
            {
                if (m_captionLabel.Caption == null) return;

                if(!string.IsNullOrEmpty(HotkeyName))
                {
                    KeyboardShortcuts.Hotkey key = KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName(HotkeyName);
                    if(key != null)
                    {
                        string combo = key.Caption;
                        if (string.IsNullOrEmpty(combo)) return;

                        string keyComboText = $" ({combo})";
                        if(!m_captionLabel.Caption.Contains(keyComboText))
                            m_captionLabel.Caption += keyComboText;
                    }
                }
            });

            Caption = _info.Caption;
            LocalisationCaption = _info.LocalisationCaption;
            LocalisationArguments = _info.LocalisationArguments;
            
            // Empty descriptions are skipped, so they never set the description label's text.
            if (!string.IsNullOrEmpty(_info.Description))
            {
                Description = _info.Description;
            }

            if (!string.IsNullOrEmpty(_info.LocalisationDescription))
            {
                LocalisationDescription = _info.LocalisationDescription;
            }
        }
    }

    /// <summary>
    /// A null gadget is ignored. On mouse-over, MouseIsOver is set, and if tracking is not already
    /// running, Timer restarts at 0 and the per-frame handlers are registered. Their registrations
    /// are kept so they can be removed later.
    /// </summary>
    public static void AttachToGadget(GUIBase _gadget, ToolTipInfo _info)
    {
        if (_gadget != null)
        {
            _info.OnMouseOver = delegate
            {
                _info.MouseIsOver = true;

                if (!_info.ProcessEventsActive)
                {
                    _info.Timer = 0f;
                    _info.OnPreProcess = _delta => ToolTip_PreProcess(_delta, _info);
                    _info.OnPostInput = () => ToolTip_PostInput(_gadget, _info);
                    _info.m_registration_OnPreProcess = WindowManager.OnPreProcess.DoEveryTime(_info.OnPreProcess);
                    _info.m_registration_OnPostInput = WindowManager.OnPostInput.DoEveryTime(_info.OnPostInput);
                }
            };
            
            _gadget.OnMouseOverToolTip.DoEveryTime(_info.OnMouseOver);
        }
    }

    /// <summary>
    /// Undoes AttachToGadget: unhooks the mouse-over handler, removes any per-frame handlers and
    /// destroys a live tooltip.
    /// </summary>
    public static void DetachFromGadget(GUIBase _gadget, ToolTipInfo _info)
    {
        if (_info.OnMouseOver != null)
        {
            _gadget.OnMouseOverToolTip.Remove(_info.OnMouseOver);
            _info.OnMouseOver = null;
        }

        if (_info.OnPreProcess != null)
        {
            _info.m_registration_OnPreProcess?.Remove();
            _info.OnPreProcess = null;
        }

        if (_info.OnPostInput != null)
        {
            _info.m_registration_OnPostInput?.Remove();
            _info.OnPostInput = null;
        }

        if (_info.ToolTip != null && !_info.ToolTip.Destroyed)
        {
            _info.ToolTip.Destroy();
            _info.ToolTip = null;
        }
    }

    /// <summary>
    /// Skips the hover delay by creating the tooltip at once, unless a live one is already showing.
    /// A positive _fadeDelay starts a DranoTor whose single elapse hides the tip and clears
    /// m_fading.
    /// </summary>
    public static void ActivateToolTip(GUIBase _gadget, ToolTipInfo _info, int _fadeDelay)
    {
        if (_info.ToolTip == null || _info.ToolTip.Destroyed || !_info.ToolTip.m_showing)
        {
            CreateToolTip(_gadget, _info);

            if (_fadeDelay > 0)
            {
                // Kept in a local so that the timer acts on this tip even if _info.ToolTip is
                // later replaced.
                ToolTip fadingTip = _info.ToolTip;
                fadingTip.m_fading = true;
                DranoTor fadeTimer = new DranoTor(false, _fadeDelay);
                fadeTimer.OnElapse.DoOnce(() =>
                {
                    fadingTip.DeactivateToolTip();
                    fadingTip.m_fading = false;
                });
                fadeTimer.Start();
            }
        }
    }

    /// <summary>
    /// Runs before input each frame. MouseIsOver is cleared here and survives to post-input only if
    /// the mouse-over event fires again in that frame.
    /// </summary>
    private static void ToolTip_PreProcess(TimeSpan _delta, ToolTipInfo _info)
    {
        _info.MouseIsOver = false;
        _info.Timer += (float)_delta.TotalMilliseconds;
    }

    /// <summary>
    /// Example: with ToolTipShowDelay 500 and 16 ms frames, Timer reaches 496 after 31 frames and
    /// 512 after 32, so the tooltip appears on frame 32. Leaving the gadget stops tracking, and the
    /// next hover restarts Timer at 0.
    /// </summary>
    private static void ToolTip_PostInput(GUIBase _gadget, ToolTipInfo _info)
    {
        if (!_info.MouseIsOver)
        {
            if (_info.ToolTip != null && !_info.ToolTip.m_freezeTooltip)
                _info.ToolTip.DeactivateToolTip();
            
            _info.m_registration_OnPreProcess?.Remove();
            _info.m_registration_OnPostInput?.Remove();
            _info.OnPreProcess = null;
            _info.OnPostInput = null;
        }
        else if (_info.ToolTip == null || _info.ToolTip.Destroyed || !_info.ToolTip.m_showing)
        {
            // Create tool tip now, the mouse has sat on the gadget for enough time
            if (_info.Timer > _gadget.ToolTipShowDelay)
                CreateToolTip(_gadget, _info);
        }
    }

    /// <summary>
    /// A custom type is created with its parameterless constructor. If that throws (the exception
    /// is logged), or if the type is not a ToolTip, a default ToolTip is used instead.
    /// </summary>
    private static void CreateToolTip(GUIBase _gadget, ToolTipInfo _info)
    {
        ToolTip tooltip;
        if (_info.CustomToolTip != null)
        {
            ToolTip? customTip = null;
            try
            {
                customTip = Activator.CreateInstance(_info.CustomToolTip) as ToolTip;
            }
            catch (Exception e)
            {
                YYDebug.PrintException("Create custom tooltip failed", e);
            }
            finally
            {
                tooltip = customTip ?? new ToolTip();
            }
        }
        else
            tooltip = new ToolTip();

        if (!string.IsNullOrEmpty(_gadget.ToolTipStyle))
            tooltip.StyleName = _gadget.ToolTipStyle;
        
        // Set before activation, because ActivateToolTip uses it to find the desktop.
        tooltip.m_attachedGadget = _gadget;
        tooltip.SetupLayout(_info);
        tooltip.ActivateToolTip();
        // Subscribed after activation, and it acts only on false: the info drops its reference and
        // the tooltip is destroyed.
        tooltip.OnActiveStateChange.DoEveryTime((_state) =>
        {
            if (!_state)
            {
                _info.ToolTip = null;
                tooltip.Destroy();
            }
        });
        _info.ToolTip = tooltip;
    }
}

/// <summary>
/// Per-gadget tooltip settings and hover state. Each text setter stores the value and, while a
/// tooltip exists, forwards it so that edits show immediately.
/// </summary>
public class ToolTipInfo
{
    private string m_caption;
    private string m_localisecaption;
    private string m_hotkeyName;
    private string m_description;
    private string m_localisedescription;
    private string[] m_localisationargs;

    internal MouseCallback OnMouseOver;
    internal PreProcessEvent OnPreProcess;
    internal PostInputEvent OnPostInput;

    internal SystemWeakEventRegistration<PreProcessEvent> m_registration_OnPreProcess;
    internal SystemWeakEventRegistration<PostInputEvent> m_registration_OnPostInput;

    /// <summary>
    /// Milliseconds since the current hover began, compared against the gadget's ToolTipShowDelay.
    /// </summary>
    internal float Timer;
    internal bool MouseIsOver;
    public ToolTip ToolTip;

    /// <summary>
    /// True while the mouse-over handler is hooked, and false again after DetachFromGadget.
    /// </summary>
    public bool Attached => OnMouseOver != null;
    public bool ProcessEventsActive => OnPreProcess != null || OnPostInput != null;

    public string Caption
    {
        get => m_caption;
        set
        {
            m_caption = value;
            if (ToolTip != null)
                ToolTip.Caption = value;
        }
    }

    public string LocalisationCaption
    {
        get => m_localisecaption;
        set
        {
            m_localisecaption = value;
            if (ToolTip != null)
                ToolTip.LocalisationCaption = value;
        }
    }

    public string HotkeyName
    {
        get => m_hotkeyName;
        set 
        { 
            m_hotkeyName = value;
            if (ToolTip != null)
                ToolTip.HotkeyName = m_hotkeyName;
        }
    }

    public string Description
    {
        get => m_description;
        set
        {
            m_description = value;
            if (ToolTip != null)
                ToolTip.Description = value;
        }
    }

    public string LocalisationDescription
    {
        get => m_localisedescription;
        set
        {
            m_localisedescription = value;
            if (ToolTip != null)
                ToolTip.LocalisationDescription = value;
        }
    }

    public string[] LocalisationArguments
    {
        get => m_localisationargs;
        set
        {
            m_localisationargs = value;
            if (ToolTip != null)
                ToolTip.LocalisationArguments = value;
        }
    }

    /// <summary>
    /// Must derive from ToolTip and be constructible without arguments; otherwise a default ToolTip
    /// is created.
    /// </summary>
    public Type CustomToolTip { get; set; }
}
