/*
 * Shows the markdown detail of the highlighted completion item in a popup beside the completion
 * list. UpdateCodeCompletion resolves the item through the document's language client. After the
 * await it queues UI work on OnPostInput, which fills the markdown panel and opens the popup at
 * the list's right edge. activeItem is the shared state that lets stale resolves be dropped at two
 * checkpoints. The layout-update handler moves the popup to the list's left side when it would run
 * off the screen. DismissWindow and Destroy re-queue themselves on OnPreProcess when called off
 * the main thread.
 */
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    public sealed class CodeCompletionTooltip
    {
        /// <summary>
        /// Pixel cap used for the root panel, the markdown wrap width and the popup width on each
        /// display.
        /// </summary>
        private const int MAX_WINDOW_WIDTH = 800;

        private PopupWindow? window;
        private readonly StackPanel rootPanel;
        private readonly MarkdownPanel markdownPanel;
        /// <summary>
        /// Lets DismissWindow deactivate only once per display.
        /// </summary>
        private bool windowIsActive = false;
        /// <summary>
        /// Holds the last requested item, then its resolved form. The label is used to skip repeat
        /// requests, and the reference to detect stale responses.
        /// </summary>
        private CompletionItem? activeItem = null;

        private readonly CodeCompletionWindow ccWindow;
        private readonly TextEditorPanel panel;

        public CodeCompletionTooltip(CodeCompletionWindow ccWindow, TextEditorPanel panel)
        {
            this.ccWindow = ccWindow ?? throw new ArgumentNullException(nameof(ccWindow));
            this.panel = panel ?? throw new ArgumentNullException(nameof(panel));

            // If the layout is missing, construction stops with window null; display, dismiss,
            // positioning and destroy then do nothing.
            var layout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip"));
            if (layout is null)
            {
                YYDebug.Assert(false, "Failed to retrieve Feather tooltip layout");
                return;
            }

            window = new PopupWindow()
            {
                StyleName = "feather_tooltip",
                Tag = "CodeCompletionTooltip",
                DisableCloseAnimation = true,
                ClampToView = false
            };
            window.AddLayout(layout, null);
            window.LayoutCreated();

            rootPanel = window.FindGadget<StackPanel>("root_panel", true);
            rootPanel.Width = new GUIAlignmentInput(MAX_WINDOW_WIDTH, eGUIAlignmentMode.Pixel, true);
            rootPanel.OnRender.DoEveryTime(rootPanel.RenderContent);

            markdownPanel = new()
            {
                StyleName = "feather_intelli_panel",
                Left = new GUIAlignmentInput(0F, eGUIAlignmentMode.Pixel, false),
                Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                ResizeWidth = MAX_WINDOW_WIDTH,
                ParagraphPadding = 0
            };
            markdownPanel.Settings.CodeBoxCreate = null;
            rootPanel.AddChildGadget(markdownPanel);
        }

        public async Task UpdateCodeCompletion(CompletionItem item, PopupWindow ccwin, float ypos)
        {
            if (panel.RequestDisabled || item == null)
            {
                activeItem = null;
                DismissWindow();
                return;
            }
            // Two different items with the same label count as the same item, so no new resolve is
            // made.
            if (activeItem?.Label == item.Label)
            {
                return;
            }
            // Resolve the item (dispatches an async request and awaits the server response)
            var client = panel.Document?.Client;
            if (client is null)
            {
                DismissWindow();
                return;
            }
            // Set before the await so repeat calls for this label are skipped; a newer item
            // replacing it while waiting causes this response to be discarded.
            activeItem = item;
            // The rest of this method may continue off the main thread, which is why the UI work
            // below is queued rather than done here.
            var resolved = await client.ResolveCompletionItem(item);
            // For example, if the user moves from item A to B during A's resolve, activeItem is B
            // and A's response is dropped here.
            if (!ReferenceEquals(activeItem, item))
            {
                return;
            }
            // Storing the resolved object lets the queued callback check by reference that this
            // response is still current.
            activeItem = resolved;
            if (activeItem?.Detail is null)
            {
                DismissWindow();
                return;
            }
            // Apply the item to the window on the main thread
            WindowManager.OnPostInput.DoOnce(() =>
            {
                // Checked again because the completion list may have closed, or the item been
                // cleared or replaced, while waiting.
                if (!ReferenceEquals(activeItem, resolved))
                {
                    return;
                }
                // Also dismisses if the completion list was hidden while the callback waited.
                if (string.IsNullOrEmpty(activeItem?.Detail) || !ccWindow.IsVisible)
                {
                    DismissWindow();
                    return;
                }
                markdownPanel.MarkdownContent = activeItem.Detail;
                DisplayWindow(ccwin, ypos);
            });
        }

        public void SetPosition(float x, float y)
        {
            if (window is not null && !window.Closed)
            {
                window.SetPosition(new point(x, y), false, false);
            }
        }

        private void DisplayWindow(PopupWindow ccwin, float ypos)
        {
            if (window == null)
            {
                return;
            }
            var r = ccwin.AbsoluteContentRect;
            // Anchored at the list content's right edge and offset down by ypos;
            // Window_LayoutUpdate may later move it left.
            window.ActivateAt(new point(r.right, r.top + ypos), null, false, false, WindowManager.MouseOverDesktopID, false);
            ForgetGadgetScaling(window);
            windowIsActive = true;
            // Removing before adding keeps exactly one handler subscribed across repeated
            // displays.
            window.OnLayoutUpdate.Remove(Window_LayoutUpdate);
            window.OnLayoutUpdate.DoEveryTime(Window_LayoutUpdate);
        }

        public bool DismissWindow()
        {
            if (window is null || !windowIsActive)
            {
                return false;
            }
            // Returns true when dismissal is done or queued; a queued call rechecks windowIsActive
            // on the main thread.
            if (IDE.IsMainThread)
            {
                window.OnLayoutUpdate.Remove(Window_LayoutUpdate);
                window.DeactivatePopup();
                windowIsActive = false;
                activeItem = null;
            }
            else
            {
                WindowManager.OnPreProcess.DoOnce(_ => DismissWindow());
            }
            return true;
        }

        /// <summary>
        /// Resets the popup to the fixed pixel width and a one-pixel height on every display.
        /// </summary>
        private static void ForgetGadgetScaling(GUIBase gadget)
        {
            gadget.Width = new GUIAlignmentInput(MAX_WINDOW_WIDTH, eGUIAlignmentMode.Pixel, false);
            gadget.Height = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);
        }

        private void Window_LayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (!_updated)
            {
                return;
            }

            // Skips placeholder sizes such as the one-pixel height set by ForgetGadgetScaling.
            if (_contentArea.w <= 1 || _contentArea.h <= 1)
            {
                return;
            }

            var ccWindowRect = ccWindow?.window?.AbsoluteContentRect;
            if (ccWindowRect is not null)
            {
                var left = ccWindowRect.right;
                // Example: screen 1920, list right 1500, tooltip width 600. Since 2100 ≥ 1920 and
                // list left 700 minus 600 leaves 100 ≥ 0, left becomes 100. If neither side fits,
                // it stays on the right.
                if (left + _contentArea.w >= IDE.WindowManager.Width && ccWindowRect.left - _contentArea.w >= 0)
                {
                    // clamp to the left
                    left = ccWindowRect.left - _contentArea.w;
                }

                if (left != _contentArea.left)
                {
                    window.Left = new GUIAlignmentInput(left, eGUIAlignmentMode.Pixel, false);
                    // Shifts the already laid-out areas by the same horizontal offset so they
                    // match the new Left.
                    var offset = left - _contentArea.left;
                    window.Layout.AdjustAreaPositions(offset, 0);
                }
            }
        }

        /// <summary>
        /// Set when a main-thread destroy is queued, so repeated off-thread calls queue it only
        /// once.
        /// </summary>
        private bool isDestroying = false;

        public void Destroy()
        {
            if (!IDE.IsMainThread)
            {
                if (isDestroying)
                {
                    return;
                }
                isDestroying = true;
                WindowManager.OnPreProcess.DoOnce(_ => Destroy());
                return;
            }
            if (window is not null)
            {
                window.Tag = "CodeCompletionTooltip_Destroy";
                DismissWindow();
                // Drops the RenderContent listener hooked up in the constructor.
                rootPanel.OnRender.ClearListeners();
                // With window null, later display, dismiss and positioning calls do nothing.
                window = null;
            }
        }
    }
}
