/*
 * Holds the style-sheet properties for this canvas's bounds frame, backdrop, delta ghosts and
 * origin marker, and drives the floating window that lists overlapping items under the cursor in
 * Select mode. UpdateOverlapItemWindowState decides on each update whether to close, grow or
 * schedule that window. A timer whose delay comes from preferences calls CreateOverlapItemWindow,
 * which places the window through UpdateOverlapItemWindowPosition and UpdateCanvasWindowPosition.
 * Positioning caches the containing workspace and its area until WorkspaceChanged clears them.
 * m_overlapSelectorRect marks the region the mouse may move within before the window is closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Timers;
using SolbeTec.Utils;
using SolbeTec.Utils.Undo;
using SolbeTec.XML;
using Desktop = SolbeTec.Graphics.Desktop;
using DesktopManager = SolbeTec.Graphics.DesktopManager;
using eBlendMode = SolbeTec.Graphics.eBlendMode;
using IDE = SolbeTec.IDE;
using IHotkeyInterface = SolbeTec.KeyboardShortcuts.IHotkeyInterface;
using Vector3 = SolbeTec.Core.Utils.Vector3;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    /// <summary>
    /// Displays a sequence in canvas mode.
    /// </summary>
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        [CSS("bounds_style", "The bounds frame guistyle", eCSSMode.Never)]
        public string BoundsStyle
        {
            get
            {
                // With no style assigned the getter yields an empty string rather than null.
                if (m_boundsStyle != null) 
                    return m_boundsStyle.StyleName;
                return "";
            }
            set
            {
                // The style object is created on the first assignment and renamed on later ones,
                // so one instance is reused.
                if (m_boundsStyle == null)
                    m_boundsStyle = new GUIStyle();

                m_boundsStyle.StyleName = value;

                // If the frame texture is still loading, one editor render is queued for when it
                // finishes, so the frame appears without waiting for another redraw trigger.
                if (m_boundsStyle.FrameTexture != null && !m_boundsStyle.FrameTexture.IsLoaded)
                {
                    m_boundsStyle.FrameTexture.OnLoad.DoOnce(_img =>
                    {
                        RequireRenderEditor = true;
                    });
                }
            }
        }

        [CSS("backdrop_text_margin_x", "", eCSSMode.Never)]
        public GUIMeasurement BackdropTextMarginX { get; set; }

        [CSS("backdrop_text_margin_y", "", eCSSMode.Never)]
        public GUIMeasurement BackdropTextMarginY { get; set; }

        [CSS("backdrop_fit_margin", "", eCSSMode.Never)]
        public GUIMeasurement BackdropFitMargin { get; set; }

        [CSS("backdrop_text_color", "", eCSSMode.Never)]
        public Colour BackdropTextColor { get; set; }

        [CSS("backdrop_style_name", "", eCSSMode.Never)]
        public string BackdropStyleName
        {
            get { return m_backdropStyleName; }
            set
            {
                m_backdropStyleName = value;
                // A null or empty name clears the backdrop style; any other name builds a fresh
                // GUIStyle from that name.
                m_backdropStyle = string.IsNullOrEmpty(value) ? null : new GUIStyle(value);

                if (m_backdropStyle != null)
                {
                    // The null-conditional with == true treats a missing frame as invalid, so only
                    // a valid frame whose texture is still loading gets a deferred redraw.
                    if (m_backdropStyle.Frame?.Valid == true && m_backdropStyle.Frame.FrameTexture.IsLoaded == false)
                    {
                        m_backdropStyle.Frame.FrameTexture.OnLoad.DoOnce(a =>
                        {
                            RequireRender = true;
                        });
                    }
                }

                // A render is requested in every case, including clearing, so the old backdrop
                // disappears at once.
                RequireRender = true;
            }
        }


        [CSS("delta_ghost_tint", "", eCSSMode.Never)]
        public Colour DeltaGhostTint { get; set; }

        [CSS("delta_ghost_tint_clone", "", eCSSMode.Never)]
        public Colour DeltaGhostTintClone { get; set; }


        [CSS("zerozero_enabled", "", eCSSMode.Never)]
        public bool ShowZeroZero { get; set; }

        [CSS("zerozero_image", "", eCSSMode.Never)]
        public string ZeroZeroImagePath { get; set; }

        [CSS("zerozero_x_offset", "", eCSSMode.Never)]
        public GUIMeasurement ZeroZeroXOffset { get; set; }

        [CSS("zerozero_y_offset", "", eCSSMode.Never)]
        public GUIMeasurement ZeroZeroYOffset { get; set; }


        [CSS("allow_render_background", "", eCSSMode.Never)]
        public bool AllowRenderBackground { get; set; }

        private static float ms_originSnapTolerance = 8.0f;

        public HSVColourRandomizer TrackColourRandomizer
        {
            get => m_trackColourRandomizer;
            set => m_trackColourRandomizer = value;
        }


        /// <summary>
        /// Clears the cached workspace and workspace area so the next UpdateCanvasWindowPosition
        /// looks both up again through WindowInterface.
        /// </summary>
        public void WorkspaceChanged()
        {
            m_workspace = null;
            m_workspaceArea = null;
        }


        /// <summary>
        /// Repositions the overlap window only when one is open, then lets the active toolbox
        /// update itself.
        /// </summary>
        private void UpdateCanvasWindows()
        {
            if (m_currentItemOverlapWindow != null)
            {
                UpdateOverlapItemWindowPosition(false);
            }
            ActiveToolbox?.Update();
        }


        /// <summary>
        /// Places a canvas window beside _alignTo, on whichever side has room inside the part of
        /// this canvas that the workspace area shows. When _gadgetSpace is true, _alignTo is taken
        /// as child space and converted. It does nothing when _alignTo is null or no containing
        /// workspace is found. For the overlap window it also rebuilds m_overlapSelectorRect so
        /// that it covers both the item and the window.
        /// </summary>
        public void UpdateCanvasWindowPosition(CanvasWindow _window, rect _alignTo, bool _gadgetSpace = true, bool _favorRight = true)
        {
            if (_alignTo == null)
                return;

            if (_gadgetSpace)
                _alignTo = ChildRectToGadgetRect(_alignTo);

            float maincellx = _alignTo.x;
            float maincelly = _alignTo.y;
            float maincellwidth = _alignTo.w;

            // A window without MarginToItem is treated as having a zero margin.
            float marginToItem = _window.MarginToItem?.ToPixels(this) ?? 0.0f;

            // The workspace and its area are cached across calls; WorkspaceChanged resets them.
            m_workspace = m_workspace ?? WindowInterface.FindContainingWorkspace(this);

            if (m_workspace == null)
                return;

            m_workspaceArea = m_workspaceArea ?? WindowInterface.GetWorkspaceArea(m_workspace);

            rect workspaceRect = m_workspaceArea?.AbsoluteContentRect ?? AbsoluteContentRect;
            rect selfRect = AbsoluteContentRect;

            // Clip overlap window position to the workspace area.
            rect clip = new rect(
                Math.Max(selfRect.left, workspaceRect.left) - workspaceRect.left,
                Math.Max(selfRect.top, workspaceRect.top) - workspaceRect.top,
                Math.Min(selfRect.right, workspaceRect.right) - workspaceRect.left,
                Math.Min(selfRect.bottom, workspaceRect.bottom) - workspaceRect.top,
            false);

            // Only the current overlap window gets a selector rect, and only it falls through to
            // the full-canvas fallback below.
            bool is_overlap = _window == m_currentItemOverlapWindow;

            if (is_overlap)
            {
                // The selector rect spans the item, the margin and the window width, and is as
                // tall as the taller of the item and the window.
                m_overlapSelectorRect = new rect(
                    maincellx,
                    maincelly,
                    maincellwidth + marginToItem + _window.Width.ToPixels(this),
                    Math.Max(_alignTo.h, _window.Height.ToPixels(this)),
                    true
                );
            }

            // Account for canvas-clippedspace viewport switching
            if (_gadgetSpace)
            {
                // Without a workspace area the scale is 1, so the coordinates only gain the offset
                // from the workspace to this canvas.
                float canvas_scale = m_workspaceArea?.Layout.ClipScale ?? 1f;

                maincellx *= canvas_scale;
                maincelly *= canvas_scale;
                maincellwidth *= canvas_scale;

                // Transform the gadget-space (? space) point to canvas space.
                maincellx += selfRect.left - workspaceRect.left;
                maincelly += selfRect.top - workspaceRect.top;
            }

            // Without alignment changes, the window keeps its side: when RightAligned is false,
            // wasRight is true and the window goes to the left of the item.
            bool wasRight = !_window.RightAligned;
            bool wasLeft = !wasRight;

            if (_window.CanChangeAlignment)
            {
                // wasRight is true when a window placed left of the item would still start past
                // clip.left, that is, when it fits on the left.
                wasRight = (maincellx - marginToItem - _window.Width.ToPixels(this)) > clip.left; // too far left
                // wasLeft is true when the window fits right of the item and either it does not
                // fit on the left or _favorRight is set. For example, with clip 0..1000, margin
                // 10, width 200 and an item at x=100 with width 50, the left test gives -110 > 0,
                // which is false. The right test gives 360 < 1000, which is true, so the window
                // goes right.
                wasLeft = (!wasRight || _favorRight) && (maincellx + maincellwidth + marginToItem + _window.Width.ToPixels(this)) < clip.right;

                // RightAligned is true when the window goes right, or when it fits on neither
                // side.
                _window.RightAligned = (wasLeft || !wasRight);
            }

            // The target is on the right-ish.
            if (wasLeft || (!wasRight && !is_overlap))
            {
                maincellx += maincellwidth + marginToItem;

                maincellx = MathHelper.Clamp(
                    maincellx,
                    clip.left + marginToItem,
                    clip.right - _window.Width.ToPixels(this) - marginToItem
                );

                maincelly = MathHelper.Clamp(
                        maincelly,
                        clip.top + marginToItem,
                        clip.bottom - _window.Height.ToPixels(this) - marginToItem
                    );
            }

            // The target is on the left-ish.
            else if (wasRight)
            {
                // Shifts the window left by its width plus the margin, so its right edge sits one
                // margin away from the item.
                float gap = _window.Width.ToPixels(this) + marginToItem;

                maincellx -= gap;

                if (is_overlap)
                {
                    // The selector rect then runs from the window's left edge across the item,
                    // with one gap on each side.
                    m_overlapSelectorRect = new rect(
                        maincellx,
                        m_overlapSelectorRect.y,
                        maincellwidth + gap * 2,
                        m_overlapSelectorRect.h,
                        true
                    );
                }

                // Clamping keeps the window at least one margin inside the clip on every side.
                maincellx = MathHelper.Clamp(
                    maincellx,
                    clip.left + marginToItem,
                    clip.right - _window.Width.ToPixels(this) - marginToItem
                );

                maincelly = MathHelper.Clamp(
                    maincelly,
                    clip.top + marginToItem,
                    clip.bottom - _window.Height.ToPixels(this) - marginToItem
                );
            }

            // The target is visible and cannot be avoided.
            else if (!_window.Frozen)
            {
                m_overlapSelectorRect = new rect(AbsoluteContentRect);

                maincellx = AbsoluteContentRect.left + marginToItem;
                maincelly = AbsoluteContentRect.top + marginToItem;
            }

            // If clamping moved the window vertically, the selector top follows it and grows by
            // the margin, so the mouse path from item to window stays inside.
            if (is_overlap && m_overlapSelectorRect.y != maincelly)
            {
                m_overlapSelectorRect.y = maincelly;
                m_overlapSelectorRect.h += marginToItem;
            }

            _window.SetPosition(new point(maincellx, maincelly), false, false);
        }

        /// <summary>
        /// Does nothing when visibility already matches. Otherwise it stores the new state and
        /// disables the active toolbox while canvas windows are hidden.
        /// </summary>
        private void ToggleCanvasWindowVisibility(bool _toggle)
        {
            if (CanvasWindowsEnabled == _toggle)
                return;

            CanvasWindowsEnabled = _toggle;

            if (ActiveToolbox != null)
            {
                ActiveToolbox.RequestDisabled = !_toggle;
            }
        }

        /// <summary>
        /// Runs on each update and decides whether the overlap window closes, grows with newly
        /// highlighted items, or is scheduled to open after the preference delay.
        /// </summary>
        private void UpdateOverlapItemWindowState()
        {
            if (!EnableOverlapWindow)
                return;

            // Only in Select mode.
            if (m_displayedMouseAction != eUserInteraction.Select)
            {
                // Leaving Select mode closes any open window and stops a pending timer.
                CloseOverlapItemWindow();
                return;
            }

            // Destroy overlap window if the mouse isn't near the windowClosed or the target items.
            if (m_currentItemOverlapWindow != null)
            {
                // We know the mouse is at a point where one or more items are highlighted if there's an overlay window.
                if (m_currentItemOverlapWindow.AbsoluteMouseInputRect.Contains(WindowManager.MouseX, WindowManager.MouseY))
                    return;

                // The mouse is converted to the layout-relative space in which
                // m_overlapSelectorRect is stored before it is tested.
                float x = WindowManager.MouseX;
                float y = WindowManager.MouseY;
                m_layout.ConvertScreenPositionToRelative(x, y, out x, out y);

                // With a null selector rect this test is skipped and the window is updated instead
                // of closed.
                if (m_overlapSelectorRect != null && !m_overlapSelectorRect.Contains(x, y))
                    CloseOverlapItemWindow();

                // Update existing window items.
                else if (m_highlightedItems != null)
                {
                    // The union keeps items already listed and adds newly highlighted ones, so the
                    // list only grows while the mouse stays in the selector region.
                    IList<CanvasItem> union = m_currentItemOverlapWindow.CurrentItems.Union(m_highlightedItems).ToList();
                    m_currentItemOverlapWindow.SetItems(union);
                    m_pendingOverlapItems = union;
                    return;
                }
            }

            // A window needs at least two highlighted items and an item under the cursor;
            // otherwise it closes and any pending timer stops.
            if (m_itemUnderCursor == null || m_highlightedItems == null || m_highlightedItems.Count < 2)
            {
                CloseOverlapItemWindow();
                return;
            }

            // Cancel the timer, and generate a new window if it's been ticking on, but for less elements.
            if (m_overlapTimer?.IsTicking == true)
            {
                // While the delay is running, highlighting items not in the pending set restarts
                // the delay with the new set, so the window opens only once the set stops
                // changing.
                if (m_pendingOverlapItems == null || m_highlightedItems.Except(m_pendingOverlapItems).Any())
                {
                    // Setup overlay window if we weren't, there are more than 1 items, and the window hasn't already started.
                    if (m_highlightedItems.Count > 1)
                    {
                        m_overlapTimer.Reset();
                        m_pendingOverlapItems = m_highlightedItems;
                        return;
                    }

                    m_overlapTimer.Stop();
                    m_pendingOverlapItems = null;
                    return;
                }
            }

            // Create a new overlap window.
            if (m_currentItemOverlapWindow == null)
            {
                // A new countdown starts only when none is running, so repeated updates over the
                // same items do not keep resetting it.
                if (m_overlapTimer?.IsTicking != true && m_highlightedItems.Count > 1)
                {
                    if (m_overlapTimer == null)
                    {
                        // The delay is read from preferences in milliseconds. The timer is built
                        // once with CreateOverlapItemWindow as its callback and reused afterwards.
                        float delayMS = PreferencesManager.Get<int>("cloud.Sequences.Overlap Selection Delay", false);
                        m_overlapTimer = new DranoTor(false, delayMS, CreateOverlapItemWindow);
                    }

                    m_overlapTimer.Reset();
                    m_overlapTimer.Start();
                    m_pendingOverlapItems = m_highlightedItems;
                }
            }
        }

        /// <summary>
        /// Runs when the overlap delay expires. It does nothing if nothing is highlighted or if the
        /// backdrop image is among the highlighted items.
        /// </summary>
        private void CreateOverlapItemWindow()
        {
            if (m_highlightedItems == null || m_highlightedItems.Count == 0 || m_highlightedItems.Contains(canvasBackdropImage))
                return;

            // Any previous window is destroyed before the new one replaces it.
            m_currentItemOverlapWindow?.Destroy();
            CanvasItemOverlapWindow window = new CanvasItemOverlapWindow();

            window.Initialise(WindowInterface, m_highlightedItems, SelectItemWithKeyboardShortcuts);

            // The handler clears the references only while this window is still current, so a
            // replaced window's late destruction cannot wipe out its successor.
            window.OnDestroyed.DoEveryTime(_ =>
            {
                if (window == m_currentItemOverlapWindow)
                {
                    m_currentItemOverlapWindow = null;
                    m_overlapSelectorRect = null;
                }
            });

            m_pendingOverlapItems = m_highlightedItems;
            m_currentItemOverlapWindow = window;

            // The desktop index is passed to both activation and positioning so that the mouse is
            // read relative to the same desktop.
            int selfParentDesktop = WindowInterface.FindContainingDesktop(this);
            window.ActivateAtMouse((point)null, false, selfParentDesktop);

            UpdateOverlapItemWindowPosition(false, selfParentDesktop);
        }

        /// <summary>
        /// Builds a thin rect in child space at the mouse, two margins wide and as tall as the
        /// window, then hands it to UpdateCanvasWindowPosition. The margin and height are divided
        /// by ClipScale so they keep their pixel size after scaling.
        /// </summary>
        private void UpdateOverlapItemWindowPosition(bool alignToSmallest, int _desktop = -1)
        {
            if (m_currentItemOverlapWindow == null)
                return;

            float marginToItem = (m_currentItemOverlapWindow.MarginToItem?.ToPixels(this) ?? 0.0f) / m_layout.ClipScale;

            float mouseX = WindowManager.MouseX;
            float mouseY = WindowManager.MouseY;

            // Mouse coords over a different window.
            Desktop desktop = _desktop != -1 ? WindowManager.GetDesktop(_desktop) : null;

            if (desktop != null)
            {
                // For a given desktop, the mouse is taken from the screen position in that
                // desktop's client coordinates instead of WindowManager.
                ipoint ipoint = desktop.PointToClient(DesktopManager.ScreenMouse);
                mouseX = ipoint.x;
                mouseY = ipoint.y;
            }

            // Screen coordinates are converted to layout-relative and then to child space to match
            // the item rect.
            m_layout.ConvertScreenPositionToRelative(mouseX, mouseY, out mouseX, out mouseY);
            m_layout.ConvertRelativePositionToChildSpace(mouseX, mouseY, out mouseX, out mouseY);

            rect itemRect = new rect(
                mouseX - marginToItem,
                mouseY - marginToItem,
                marginToItem * 2,
                m_currentItemOverlapWindow.Height.ToPixels(this) / m_layout.ClipScale,
                true
            );

            point childPos = itemRect.position;

            // Child to relative space is (x - offset) * scale, and the width becomes four margins
            // scaled. This becomes the provisional selector rect.
            var translatedRect = new rect(
                childPos.x * m_layout.ClipScale - m_layout.ClipOffsetX * m_layout.ClipScale,
                childPos.y * m_layout.ClipScale - m_layout.ClipOffsetY * m_layout.ClipScale,
                (itemRect.w + marginToItem * 2) * m_layout.ClipScale,
                itemRect.h * m_layout.ClipScale,
                true
            );

            m_overlapSelectorRect = translatedRect;

            bool wasRight = m_overlapSelectorRect.right < RelativeContentRect.right;
            bool wasLeft = m_overlapSelectorRect.left > RelativeContentRect.left;

            // Whether the rect lies inside the content on either side or the call recurses,
            // positioning ends in the same UpdateCanvasWindowPosition call. The recursive call
            // passes no desktop, so it reads the mouse from WindowManager.
            if (wasRight || wasLeft)
            {
                UpdateCanvasWindowPosition(m_currentItemOverlapWindow, itemRect, true);
            }

            else if (!alignToSmallest)
            {
                UpdateOverlapItemWindowPosition(true);
            }

            else
            {
                UpdateCanvasWindowPosition(m_currentItemOverlapWindow, itemRect);
            }
        }

        /// <summary>
        /// Closing also stops a pending timer, so a scheduled window cannot open after the close.
        /// </summary>
        private void CloseOverlapItemWindow()
        {
            if (m_currentItemOverlapWindow != null)
            {
                m_currentItemOverlapWindow.Close(eWindowCloseReason.ACTION);
                m_currentItemOverlapWindow = null;
            }
            if (m_overlapTimer?.IsTicking == true)
            {
                m_overlapTimer.Stop();
            }
        }

        /// <summary>
        /// Converts a rectangle defined in child space to gadget space.
        /// </summary>
        public rect ChildRectToGadgetRect(rect r)
        {
            // Child to gadget space: (x - offsetX) * scale, floored. For example, with scale 2 and
            // offset 10, x=15 maps to floor(30 - 20) = 10.
            return new rect(
                (float)Math.Floor(r.x * m_layout.ClipScale - m_layout.ClipOffsetX * m_layout.ClipScale),
                (float)Math.Floor(r.y * m_layout.ClipScale - m_layout.ClipOffsetY * m_layout.ClipScale),
                (float)Math.Floor(r.w * m_layout.ClipScale),
                (float)Math.Floor(r.h * m_layout.ClipScale),
                true
            );
        }

        /// <summary>
        /// Converts a rectangle defined in gadget space to child space.
        /// </summary>
        public rect GadgetRectToChildRect(rect r)
        {
            // This is the inverse of ChildRectToGadgetRect: 10 / 2 + 10 = 15. Because both
            // directions floor, fractional positions can drift by up to one unit over a round
            // trip.
            return new rect(
                (float)Math.Floor(r.x / m_layout.ClipScale + m_layout.ClipOffsetX),
                (float)Math.Floor(r.y / m_layout.ClipScale + m_layout.ClipOffsetY),
                (float)Math.Floor(r.w / m_layout.ClipScale),
                (float)Math.Floor(r.h / m_layout.ClipScale),
                true
            );
        }

        /// <summary>
        /// Each tick of the editor render timer only sets the flag; the redraw itself happens
        /// wherever RequireRenderEditor is consumed.
        /// </summary>
        private void OnEditorRenderTimer(TimeSpan _elapsed)
        {
            RequireRenderEditor = true;
        }
    }
}
