/*
 * Implements a popup window that starts hidden and closed, and is shown by adding it to the window
 * manager and, optionally, giving it focus. A caller places it with SetPosition, ActivateAt or
 * ActivateAtMouse, and ActivatePopup then shows it. Closing always goes through
 * Popup_OnFocus(false), either from the focus handler registered in the constructor or forced by
 * DeactivatePopup. Once the optional close animation finishes, that path either destroys the popup
 * or removes and disables it. The Closed flag and OnActiveStateChange report each transition;
 * Closed changes as soon as closing starts, before the animation ends.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets
{
    public class PopupWindow : Window
    {
        public delegate bool CanCloseDelegate();

        public bool AddOnTop { get; set; } = true;
        public bool ClampToView { get; set; } = true;

        public bool DisableCloseAnimation { get; set; }
        public bool CloseOnFocusLost { get; set; }
        public bool DestroyOnClose { get; set; }
        
        public bool Closed { get; private set; }

        public CanCloseDelegate TestCanClose { get; set; }

        public WeakEventStruct<ButtonStateChange> OnActiveStateChange = new WeakEventStruct<ButtonStateChange>();

        public float AbovePosOffset { get; set; }
        public float LeftPosOffset { get; set; }

        public PopupWindow()
            : base("popup_window", "popup_window", true)
        {
            // The popup starts closed and disabled, so it stays inert until ActivatePopup clears
            // both flags.
            Closed = true;
            CloseOnFocusLost = true;
            RequestDisabled = true;

            // By default make sure OnFocus always fires, even after its been disabled
            OnFocus.DoEveryTime(Popup_OnFocus);
        }

        public override void Destroy()
        {
            // Listeners are cleared and the window is removed from the manager before the base
            // teardown, so nothing can call back into a destroyed popup.
            OnFocus.ClearListeners();
            OnActiveStateChange.ClearListeners();
            IDE.WindowManager.RemoveWindow(this);
            base.Destroy();
        }

        public override void OnCloseButtonClick()
        {
            DeactivatePopup();
        }

        /// <summary>
        /// When ClampToView is set, placement waits for the next layout pass, because the content
        /// size is only known then. Otherwise the window moves at once, using the current content
        /// rect.
        /// </summary>
        public virtual void SetPosition(point _location, bool _favourLeft = false, bool _favourAbove = false)
        {
            float left = _location.x;
            float top = _location.y;
            if (ClampToView)
            {
                // Runs once on the next layout update. The DirtyLayout call below makes that
                // update happen.
                OnLayoutUpdate.DoOnce(delegate(bool _updated, rect _content, rect _clip)
                                          {
                                              // A popup that would run past the right edge is
                                              // flipped to the left of the point. For example,
                                              // with a view 800 wide, content 200 wide, left 700
                                              // and no offset, 800 < 900, so adjLeft becomes 700 -
                                              // 200 = 500.
                                              float adjLeft = WindowManager.Width < _content.w + left
                                                                  ? left - _content.w - LeftPosOffset
                                                                  : left;
                                              float adjTop = WindowManager.Height < _content.h + top
                                                                 ? top - _content.h - AbovePosOffset
                                                                 : top;
                                              // Clamps to the top and left edges after flipping,
                                              // so a flip past zero ends at 0.
                                              adjTop = Math.Max(0.0f, adjTop);
                                              adjLeft = Math.Max(0.0f, adjLeft);
                                              if (_favourLeft)
                                              {
                                                  // Favouring left replaces the clamped value. With
                                                  // left 150 and width 200, 150 - 200 is negative, so
                                                  // the popup stays at 150. With left 300, it opens at
                                                  // 100.
                                                  adjLeft = 0 > left - _content.w ? left : (left - _content.w);
                                              }
                                              if (_favourAbove)
                                              {
                                                  adjTop = top - _content.h > 0 ? (top - _content.h) : top;
                                              }
                                              Left = GUIMeasurement.NativePixels(adjLeft);
                                              Top = GUIMeasurement.NativePixels(adjTop);
                                              // Shifts the laid-out areas by the distance between
                                              // their current origin and the new one, so the
                                              // children move with the window.
                                              Layout.AdjustAreaPositions(adjLeft - _content.left, adjTop - _content.top);
                                          });
                DirtyLayout();
            }
            else
            {
                Left = GUIMeasurement.NativePixels(left);
                Top = GUIMeasurement.NativePixels(top);
                Layout.AdjustAreaPositions(left - RelativeContentRect.left, top - RelativeContentRect.top);
            }
        }

        public virtual void ActivateAt(point _location, point _size = null, bool _takefocus = true, bool _favourLeft = false, int _desktop = -1, bool _favourAbove = false)
        {
            if (_size != null)
            {
                // Size is applied before positioning, so the clamping layout pass measures the new
                // size.
                Width = GUIMeasurement.NativePixels(_size.x);
                Height = GUIMeasurement.NativePixels(_size.y);
            }
            SetPosition(_location, _favourLeft, _favourAbove);
            ActivatePopup(_takefocus, _desktop);
        }

        public virtual void ActivateAtMouse(point _size = null, bool _takefocus = true, int _desktop = -1)
        {
            point location;
            // A desktop index of -1, or one the manager returns no desktop for, falls back to the
            // window manager's own mouse coordinates.
            Desktop targetDesktop = _desktop != -1 ? WindowManager.GetDesktop(_desktop) : null;
            if (targetDesktop == null)
            {
                location = new point(WindowManager.MouseX, WindowManager.MouseY);
            }
            else
            {
                // For a specific desktop, the screen mouse position is converted into that
                // desktop's client coordinates.
                location = (point)targetDesktop.PointToClient(DesktopManager.ScreenMouse);
            }
            // Mouse placement never favours left or above.
            ActivateAt(location, _size, _takefocus, false, _desktop);
        }

        public void ActivatePopup(bool _takefocus = true, int _desktop = -1)
        {
            if (OnActiveStateChange.HasListeners) OnActiveStateChange.Throw(true);
            RequestDisabled = false;
            Closed = false;
            if (FocusParent != null)
            {
                FocusParent.RequireRender = true;
            }
            // The window is added on every activation; closing removes it again unless
            // DestroyOnClose destroys it instead. An on-top popup goes to the on-top windows (the
            // window manager's second argument), above the window it opens from.
            IDE.WindowManager.AddWindow(this, AddToWorkspace || AddOnTop, AddOnTop, _desktop);
            if (_takefocus)
            {
                IDE.WindowManager.SetActiveGadget(this);
            }
        }

        public void DeactivatePopup()
        {
            // A close request is ignored while the window is being resized.
            if (Resizing != eResizeFlags.None) return;

            // When this popup has focus and closes on focus loss, closing is left to the focus
            // change: focus moves to FocusParent instead of calling Popup_OnFocus directly.
            if (IDE.WindowManager.ActiveWindow == this && CloseOnFocusLost)
            {
                // If this focus lost the focus it should set this to the next possible window that should focus
                // System windows are always fixed and are a the base of any new operation
                IDE.WindowManager.SetActiveGadget(FocusParent);
            }
            else if (!CloseOnFocusLost) // we need to force the defocus of the window
            {
                // CloseOnFocusLost is raised for this one call so that Popup_OnFocus closes
                // without consulting TestCanClose. It is then restored, so later focus loss still
                // leaves the popup open.
                CloseOnFocusLost = true;
                Popup_OnFocus(false); // close the popup
                CloseOnFocusLost = false;
            }
            else
            {
                Popup_OnFocus(false);
            }
        }

        private void Popup_OnFocus(bool _focus)
        {
            if (!_focus)
            {
                // A popup that doesn't close on focus loss closes only if TestCanClose exists and
                // returns true. With neither, losing focus does nothing.
                if (CloseOnFocusLost || (TestCanClose != null && TestCanClose()))
                {
                    // Closed is set at once, even though removal or destruction waits for the
                    // animation.
                    Closed = true;
                    AnimationComplete onComplete = delegate
                    {
                        if (DestroyOnClose)
                        {
                            Destroy();
                        }
                        else
                        {
                            // A kept popup is disabled and removed, so a later ActivatePopup can
                            // add it again.
                            RequestDisabled = true;
                            IDE.WindowManager.RemoveWindow(this);
                        }

                        if(FocusParent != null)
                        {
                            FocusParent.RequireRender = true;
                        }
                    };

                    // Notify any gadgets that need to know that we've deactivated (before a
                    // destroy on close clears the listeners)
                    OnActiveStateChange.Throw(false);

                    // With the animation, removal or destruction happens only when it completes.
                    if (DisableCloseAnimation == false)
                    {
                        AnimationManager.Begin(this, "popup_close", onComplete);
                    }
                    else
                    {
                        onComplete();
                    }
                }
            }
        }
    }
}
