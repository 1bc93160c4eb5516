/*
 * Shows a start page tooltip that sits beside its attached gadget, builds its content from the
 * "StartPageTooltip" layout, and slowly scrolls a long description. SetupLayout fills the title,
 * description and status labels and records the description label and the "scroll_clip" gadget
 * that the scrolling code shares. ActivateToolTip then starts per-frame mouse-leave checks and, if
 * the text is taller than its parent, the first delay. Scrolling alternates between a DranoTor
 * delay and per-frame TickScroll steps that share m_scrollValue. ToolTip_OnLayoutUpdate places the
 * box and its arrow on each layout pass, and flips to the left side when the box would run past
 * the window.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Timers;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
    public class DemoToolTip : ToolTip
    {
        /// <summary>
        /// Gadget whose ClipOffsetY the scrolling drives; the height of its clip rect is the
        /// visible part of the description.
        /// </summary>
        private GUIBase m_scrollContainer;
        /// <summary>
        /// Description label being scrolled; when it is null, all auto-scrolling is off because
        /// TickScroll and AutoScrollTimer return early.
        /// </summary>
        private GUIBase m_scrollGadget;
        private Label m_labelStatus;
        private readonly Image m_arrow;

        /// <summary>
        /// Pending delay before the next scroll phase; it is stopped whenever a new delay starts
        /// and when the tooltip is destroyed.
        /// </summary>
        private DranoTor m_timer;
        /// <summary>
        /// Current vertical scroll offset in pixels, kept between 0 and the description height
        /// minus the clip height.
        /// </summary>
        private float m_scrollValue;

        /// <summary>
        /// Desktop that holds the attached gadget, found at activation so the mouse position can be
        /// mapped into that desktop's space.
        /// </summary>
        private int m_desktopId;

        [CSS("scroll_pixels_per_second", "amount of pixels to scroll per second", eCSSMode.Normal)]
        public float ScrollPixelsPerSecond
        {
            get;
            set;
        }

        [CSS("scroll_delay_ms", "millisecond delay before autoscrolling text", eCSSMode.Normal)]
        public int ScrollDelayMs
        {
            get;
            set;
        }

        /// <summary>
        /// Write-only; translates the key through Language.GetString and upper-cases the result,
        /// and does nothing until SetupLayout has found label_status.
        /// </summary>
        public string StatusLabel
        {
            set
            {
                if (m_labelStatus != null)
                {
                    m_labelStatus.Caption = Language.GetString(value).ToUpper();
                }
            }
        }

        public DemoToolTip()
        {
            ScrollDelayMs = 2000;
            ScrollPixelsPerSecond = 32;

            m_freezeTooltip = true;

            StyleName = "sp_tooltip";

            m_arrow = new Image();
            m_arrow.StyleName = "sp_tooltip_arrow";

            AddGadget(m_arrow);

            // Acts only when the state becomes active; it then calls RemoveThis and forces a full
            // layout update so the position is computed from laid-out content.
            OnActiveStateChange += (_state) =>
            {
                if (!_state)
                {
                    return;
                }

                OnActiveStateChange.RemoveThis();

                DirtyLayout();
                UpdateLayout(true, true, null, null, null, 1.0f, 0, 0);
            };

            // Unhooks the window manager handlers and stops any pending delay, so a destroyed
            // tooltip gets no more ticks or delay callbacks.
            OnDestroyed += (a) =>
            {
                WindowManager.OnPostInput -= Process_MouseLeave;
                WindowManager.OnProcess -= TickScroll;

                if (m_timer != null)
                {
                    m_timer.Stop();
                    m_timer = null;
                }
            };

            StatusLabel = "";
        }

        /// <summary>
        /// Per-frame step that advances the offset by speed times elapsed seconds, e.g. 32 px/s
        /// over 16 ms adds 0.512 px; the limit is the description height minus the clip height, so
        /// with 200 and 120 it stops at 80.
        /// </summary>
        private void TickScroll(TimeSpan _delta)
        {
            if (m_scrollGadget == null)
            {
                return;
            }

            rect innerRect = m_scrollGadget.RelativeContentRect;
            rect outerRect = m_scrollContainer.RelativeClipRect;

            float scrollRange = innerRect.h - outerRect.h;

            m_scrollValue += ScrollPixelsPerSecond * (_delta.Milliseconds * 0.001f);

            // At the bottom, ticking stops, the text holds for ScrollDelayMs, jumps back to the
            // top, waits again, and then BeginAutoScroll restarts the cycle.
            if (m_scrollValue >= scrollRange)
            {
                WindowManager.OnProcess -= TickScroll;

                m_scrollValue = scrollRange;

                AutoScrollTimer(() =>
                {
                    m_scrollValue = 0f;
                    m_scrollContainer.Layout.ClipOffsetY = m_scrollValue;
                    AutoScrollTimer(BeginAutoScroll);
                });
            }

            m_scrollContainer.Layout.ClipOffsetY = m_scrollValue;
        }

        /// <summary>
        /// Removing before adding keeps TickScroll subscribed once even if this runs repeatedly;
        /// the delay that invoked it is then stopped and dropped.
        /// </summary>
        private void BeginAutoScroll()
        {
            WindowManager.OnProcess -= TickScroll;
            WindowManager.OnProcess += TickScroll;

            if (m_timer != null)
            {
                m_timer.Stop();
                m_timer = null;
            }
        }

        /// <summary>
        /// Starts a fresh ScrollDelayMs delay that runs _complete; any earlier delay is stopped
        /// first so only one callback is pending.
        /// </summary>
        private void AutoScrollTimer(DranoTor.TimerElapsed _complete)
        {
            if (m_scrollGadget == null)
            {
                return;
            }

            if (m_timer != null)
            {
                m_timer.Stop();
            }

            m_timer = new DranoTor(false, ScrollDelayMs, _complete);
            m_timer.Start();
        }

        /// <summary>
        /// Runs after input while the tooltip is active: the tooltip stays while the start page tab
        /// is active and the mouse is over the attached gadget, otherwise it stops listening and
        /// deactivates.
        /// </summary>
        private void Process_MouseLeave()
        {
            Desktop desktop = WindowManager.GetDesktop(m_desktopId);

            // Without a desktop, this falls back to the window manager's own mouse coordinates.
            ipoint desktopSpaceMouse = desktop != null ? desktop.PointToClient(DesktopManager.ScreenMouse) : new ipoint(WindowManager.MouseX, WindowManager.MouseY);

            if (StartPageModule.IsActiveTab && WindowManager.MouseIsOverGadget(m_attachedGadget, desktopSpaceMouse.x, desktopSpaceMouse.y))
            {
                return;
            }

            WindowManager.OnPostInput.RemoveThis();

            DeactivateToolTip();
        }

        public override void ActivateToolTip()
        {
            base.ActivateToolTip();

            m_desktopId = StartPageModule.Ide.WindowManager.FindContainingDesktop(m_attachedGadget);

            WindowManager.OnPostInput += Process_MouseLeave;

            // Scrolling starts only when the description is taller than its parent; shorter text
            // stays still.
            if (m_scrollGadget != null && m_scrollGadget.RelativeContentRect.h > m_scrollGadget.ParentDimensions.y)
            {
                AutoScrollTimer(BeginAutoScroll);
            }

            var button = m_attachedGadget as StartPageDemoButton;

            if (button != null)
            {
                // Registers with a demo button; the destroy handler clears the reference only if a
                // later tooltip has not replaced it.
                button.CurrentToolTip = this;

                OnDestroyed += (a) =>
                {
                    if (button.CurrentToolTip == this)
                    {
                        button.CurrentToolTip = null;
                    }
                };
            }
        }

        /// <summary>
        /// Builds content from the StartPageTooltip layout; it returns with no content when the
        /// info, the IDE or the layout is missing, and each named label is optional.
        /// </summary>
        public override void SetupLayout(ToolTipInfo _info)
        {
            if (_info == null)
            {
                return;
            }

            if (StartPageModule.Ide == null)
            {
                return;
            }

            string title = _info.Caption;
            string description = _info.Description;

            IList<IGadget> layout = StartPageModule.Ide.WindowManager.CreateLayout("StartPageTooltip");

            if (layout == null)
            {
                Log.WriteLine(eLog.Default, "Start page demo tooltip layout not found");

                return;
            }

            foreach (var gadget in layout.OfType<GUIBase>())
            {
                AddChildGadget(gadget);
            }

            var titleLabel = FindGadget<Label>("label_title", true);

            if (titleLabel != null)
            {
                titleLabel.Caption = (title).ToUpper();
            }

            var descriptionLabel = FindGadget<Label>("label_description", true);

            if (descriptionLabel != null)
            {
                descriptionLabel.Caption = (description);
            }

            // May be null when label_description is absent, which turns scrolling off.
            m_scrollGadget = descriptionLabel;

            m_scrollContainer = FindGadget("scroll_clip", true);

            m_labelStatus = FindGadget<Label>("label_status", true);
        }

        /// <summary>
        /// Places the tooltip right of the attached gadget, centred on it vertically, and flips it
        /// left when the window is too narrow: with right 400, left 350, x offset 10, width 300 and
        /// window 600, 410+300 exceeds 600, so left becomes 350-10-300=40.
        /// </summary>
        protected override void ToolTip_OnLayoutUpdate(bool _updated, rect _content, rect _clip)
        {
            if (m_attachedGadget == null)
            {
                return;
            }

            rect gadgetRect = m_attachedGadget.AbsoluteClipRect;

            float xOffset = MouseXOffset == null ? 0.0f : GUILayout.CalculateValue(MouseXOffset, 0, 0, 1.0f);
            float yOffset = MouseYOffset == null ? 0.0f : GUILayout.CalculateValue(MouseYOffset, 0, 0, 1.0f);

            GUIAlignmentInput top = new GUIAlignmentInput(gadgetRect.Centre().y + yOffset, eGUIAlignmentMode.Fixed);

            float leftPoint = gadgetRect.right + xOffset;
            bool flipHorizontal = WindowManager.Width < leftPoint + _content.w;

            if (flipHorizontal)
            {
                leftPoint = gadgetRect.left - xOffset - _content.w;
            }

            // When the flip state changes, the arrow style swaps; flipping left also recreates the
            // render target at the tooltip's computed Width and Height.
            if (m_flipHorizontal != flipHorizontal)
            {
                m_flipHorizontal = flipHorizontal;

                if (flipHorizontal)
                {
                    if (m_renderTarget != null)
                    {
                        m_renderTarget.Dispose();
                    }

                    m_renderTarget = TextureManager.CreateRenderTarget(new ImageRef((int)GUILayout.CalculateValue(Width, 0, 0, 1.0f), (int)GUILayout.CalculateValue(Height, 0, 0, 1.0f), false));
                    m_arrow.StyleName = "sp_tooltip_arrow_flipped";
                }
                else
                {
                    m_arrow.StyleName = "sp_tooltip_arrow";
                }
            }

            GUIAlignmentInput left = new GUIAlignmentInput(leftPoint, eGUIAlignmentMode.Fixed);

            if (Top != top)
            {
                Top = top;
            }

            if (Left != left)
            {
                Left = left;
            }

            // Centres the arrow on the content height, e.g. content 120 high with an arrow 16 high
            // gives 60-8=52.
            GUIAlignmentInput arrowTop = new GUIAlignmentInput(_content.h * 0.5f - m_arrow.RelativeContentRect.h * 0.5f, eGUIAlignmentMode.Fixed);

            if (m_arrow.Top != arrowTop)
            {
                m_arrow.Top = arrowTop;
            }
        }
    }
}
