/*
 * Wraps one gadget in a collapsible section: a four-row grid holding a header, a top padding row,
 * the wrapped gadget and a bottom padding row. Collapsing sets RequestDisabled on the wrapped
 * gadget, marks layouts dirty and reports the new state to the owning DocumentWindow. When the
 * wrapped gadget is a TextEditorPanel, the padding rows paint its gutter and pass mouse input on
 * to it, moving its cursor. The nested header draws the fold button, icon, label, an optional lock
 * icon and, for an inherited object event, a button that opens a parent-event menu. Both classes
 * subscribe to editor option changes, re-size rows after the next layout pass, and unsubscribe in
 * Destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using Graphics;
using Graphics.Text;
using SharpFont;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;

namespace SolbeTec.GUI.Gadgets.TextEditor2 {
    /// <summary>
    /// A header which can wrap any Gadget, being displayed above it and allowing it to be collapsed
    /// (like a C# #region)
    /// </summary>
    /// <seealso cref="GUI.Gadgets.Grid" />
    public sealed class DocumentWindow_FoldingPanel : Grid {
        /// <summary>
        /// The root DocumentWindow.
        /// </summary>
        public DocumentWindow Window {
            get;
        }

        /// <summary>
        /// The gadget this panel is wrapping
        /// </summary>
        public GUIBase FocusGadget { get; private set; }

        /// <summary>
        /// Is the contents of the panel visible?
        /// </summary>
        public bool IsCollapsed {
            // Collapsed state is not stored here; it is the wrapped gadget's RequestDisabled flag,
            // so AddChildGadget must have set FocusGadget before this is read or written.
            get { return FocusGadget.RequestDisabled; }
            set {
                // Setting the current value again returns early, so no layout is dirtied and no
                // toggle event is raised.
                if (IsCollapsed == value)
                    return;

                FocusGadget.RequestDisabled = value;
                // Both this grid's layout and its cells' layouts are marked dirty, and a render is
                // requested, so the change shows on the next frame.
                DirtyLayout();
                DirtyChildLayout();
                RequireRender = true;

                // The event is raised only after the new state is applied, and it passes the value
                // read back from the wrapped gadget.
                Window.ThrowFoldingPanelToggled(this, IsCollapsed);
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="DocumentWindow_FoldingPanel"/> class.
        /// </summary>
        /// <param name="window">The window.</param>
        /// <param name="documentLink">The document link.</param>
        /// <exception cref="System.ArgumentNullException">window</exception>
        public DocumentWindow_FoldingPanel(DocumentWindow window, DocumentLink documentLink) : base(rows: 4, cols: 1, styleName: "grid_container") {
            // A null window throws here; a null documentLink is rejected later, in the
            // HeaderGadget constructor.
            Window = window ?? throw new ArgumentNullException(nameof(window));

            Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel);
            GridResizeMode = eGridResizeMode.ResizeGrid;
            GUIFlags |= eGUIFlags.HandleMouseEvents;

            // Row 0 is the auto-sized header and row 2 the auto-sized content; rows 1 and 3 are
            // fixed pixel heights of line height times pad lines, e.g. 18 px × 2 lines = 36 px.
            GridColumnLayout[0] = new GridLayout(1, eGridLayoutMode.Auto);
            GridRowLayout[0] = new GridLayout(0, eGridLayoutMode.Auto);
            GridRowLayout[1] = new GridLayout(TextEditorPanel.Theme.LineHeight * TextEditorPanel.Options.PrecedingPadLines, eGridLayoutMode.Pixel);
            GridRowLayout[2] = new GridLayout(1, eGridLayoutMode.Auto);
            GridRowLayout[3] = new GridLayout(TextEditorPanel.Theme.LineHeight * TextEditorPanel.Options.FollowingPadLines, eGridLayoutMode.Pixel);

            // Key presses on the header are handed to the window's own key handler.
            HeaderGadget header = new HeaderGadget(documentLink, this);
            header.OnKeyDown.DoEveryTime(window.DocumentWindow_OnKeyDown);
            
            // The cell indexer takes the column first, so this[0, 0] is the header row and this[0,
            // 3] the bottom padding row.
            this[0, 0].AddChildGadget(header);

            // The read-only overlay is drawn after the bottom row renders, so it sits on top of
            // the content drawn before it.
            this[0, 3].OnPostRender.DoEveryTime(RenderReadOnlyOverlay);

            // Both padding rows paint the text panel's gutter frame.
            this[0, 1].OnRender.DoEveryTime(RenderEmptyGutter);
            this[0, 3].OnRender.DoEveryTime(RenderEmptyGutter);
            this[0, 1].GUIFlags |= eGUIFlags.HandleMouseEvents;
            // The top padding row reacts only to mouse down.
            this[0, 1].OnMouseDown.DoEveryTime(TopPadding_OnMouseDown);

            this[0, 3].GUIFlags |= eGUIFlags.HandleMouseEvents;
            // The bottom padding row forwards down, move and up to the text panel, so a press
            // there behaves as a press inside the panel.
            this[0, 3].OnMouseDown.DoEveryTime(BottomPadding_OnMouseDown);
            this[0, 3].OnMouseUp.DoEveryTime(BottomPadding_OnMouseUp);
            this[0, 3].OnMouseMove.DoEveryTime(BottomPadding_OnMouseMove);

            // This subscription is removed again in Destroy.
            TextEditorPanel.Options.OnChange.DoEveryTime(Options_OnChange);
        }

        /// <summary>
        /// Invoked when preferences change
        /// </summary>
        /// <param name="changed">The changed.</param>
		private void Options_OnChange(List<string> changed) {
            // Only the font (which sets LineHeight) and the two pad-line counts affect the padding
            // row heights; other changes are ignored.
            if (!changed.Any(x => x == "cloud.Code Editor 2.Theme.font" || x == "cloud.Code Editor 2.PrecedingPadLines" || x == "cloud.Code Editor 2.FollowingPadLines"))
                return;

            // This is required because the editor options have a dirty/reflow flag delay
            WindowManager.OnPostLayout.DoOnce(delegate {
                // Same formula as in the constructor, re-read once the options have been applied.
                GridRowLayout[1] = new GridLayout(TextEditorPanel.Theme.LineHeight * TextEditorPanel.Options.PrecedingPadLines, eGridLayoutMode.Pixel);
                GridRowLayout[3] = new GridLayout(TextEditorPanel.Theme.LineHeight * TextEditorPanel.Options.FollowingPadLines, eGridLayoutMode.Pixel);
                DirtyLayout();
            });
        }

        public override void Destroy() {
            // Unsubscribing first stops the options event from calling back into a destroyed
            // panel.
            TextEditorPanel.Options.OnChange.Remove(Options_OnChange);
            base.Destroy();
        }

        /// <summary>
        /// Cancels any selection and sets the cursor with 0 and int.MaxValue in line mode; focus is
        /// set afterwards, and for any non-text gadget only the focus is set.
        /// </summary>
        private void TopPadding_OnMouseDown(float mousex, float mousey, eMouseButtons buttons) {
            if (FocusGadget is TextEditorPanel panel) {
                panel.Selection.Cancel();
                panel.Cursor.Set(0, int.MaxValue, eCursorMode.Line);
            }

            IDE.WindowManager.SetFocus(FocusGadget, true);
        }

        /// <summary>
        /// Unlike the top row, focus is set first, the cursor is placed with int.MaxValue for both
        /// values, and the mouse-down is then re-raised on the panel with the same coordinates.
        /// </summary>
        private void BottomPadding_OnMouseDown(float mouseX, float mouseY, eMouseButtons buttons) {
            IDE.WindowManager.SetFocus(FocusGadget, true);

            if (FocusGadget is TextEditorPanel panel) {
                panel.Selection.Cancel();
                panel.Cursor.Set(int.MaxValue, int.MaxValue, eCursorMode.Line);
                panel.OnMouseDown.Throw(mouseX, mouseY, buttons);
            }
        }

        private void BottomPadding_OnMouseUp(float mouseX, float mouseY, eMouseButtons buttons) {
            if (FocusGadget is TextEditorPanel panel) {
                // The panel's SysFlags are swapped for the bottom cell's during the mouse-up call,
                // so its handler sees the cell's mouse state, then restored.
                eSystemFlags oldSys = panel.SysFlags;
                panel.SysFlags = this[0, 3].SysFlags;
                panel.OnMouseUp.Throw(mouseX, mouseY, buttons);
                panel.SysFlags = oldSys;
            }
        }

        private void BottomPadding_OnMouseMove(float mouseX, float mouseY, eMouseButtons buttons) {
            // Moves are forwarded only while the bottom cell reports the pointer inside it.
            if (FocusGadget is TextEditorPanel panel && (this[0, 3].SysFlags & eSystemFlags.MouseIn) != 0) {
                
                panel.OnMouseMove.Throw(mouseX, mouseY, buttons);
            }
        }

        public override void AddChildGadget(GUIBase _gadget, int _index = -1) {
            // Gadgets added to the panel go into the content row, and the last one added becomes
            // FocusGadget; the header bypasses this by adding itself straight to this[0, 0].
            this[0, 2].AddChildGadget(_gadget, _index);
            FocusGadget = _gadget;
        }

        private void RenderEmptyGutter(TimeSpan deltaTime, rect contentArea) {
            if (!(FocusGadget is TextEditorPanel panel))
                return;

            // Shifted by the horizontal scroll value, as the header does, so the gutter frame
            // lines up with the header's.
            contentArea.x += Window.ScrollPanel.HorizontalScrollValue;

            panel.RenderGutterFrame(contentArea, panel.Focused);
        }

        private void RenderReadOnlyOverlay(TimeSpan deltaTime, rect contentArea) {
            // Drawn only for a read-only text document, and over the whole panel's content rect,
            // not just the bottom cell.
            if (!(FocusGadget is TextEditorPanel panel) || !panel.Document.Lines.ReadOnly)
                return;

            panel.RenderReadOnlyOverlay(deltaTime, AbsoluteContentRect);
        }

        /// <summary>
        /// Toggles this panel.
        /// </summary>
        public void Toggle() {
            // Goes through the setter so layout updates and the toggle event happen.
            IsCollapsed = !IsCollapsed;
        }

        /// <summary>
        /// The gadget for the actual header of the folding panel
        /// </summary>
        /// <seealso cref="GUI.GUIBase" />
        /// <seealso cref="GUI.IImageLoadAutoRender" />
        private sealed class HeaderGadget : GUIBase, IImageLoadAutoRender {
            /// <summary>
            /// Like the editor panel, every async image completion re-renders the header, whose
            /// icons may be among the loaded images.
            /// </summary>
            public bool ImageLoadCompletionRenderFilter(AsyncImageLoadCompletions recentCompletions) => true;

            /// <summary>
            /// True while the pointer is over the fold hover region; cleared whenever
            /// isEventHovering is set.
            /// </summary>
            private bool isHovering;
            private bool isEventHovering;
            /// <summary>
            /// Set on each render to the end of the drawn label plus 120 px, and used as the fold
            /// hover width.
            /// </summary>
            private float width;

            // Note: These values can change later, not using preferences as they will need
            // different values for different devices
            private readonly GUIAlignmentInput foldAreaMargin = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel);
            private readonly GUIAlignmentInput foldAreaWidth = new GUIAlignmentInput(11, eGUIAlignmentMode.Pixel);
            /// <summary>
            /// Computed once in the constructor.
            /// </summary>
            private readonly bool isInheritedEvent;
            private readonly string label;
            private readonly IconTTF fontIcon;
            private readonly IconTTF fontIconDownArrow;
            private readonly DocumentLink documentLink;
            private readonly DocumentWindow_FoldingPanel foldingPanel;
            /// <summary>
            /// Non-null only for inherited events; render rewrites its position, so hit tests use
            /// the position from the last frame.
            /// </summary>
            private readonly rect quad;
            private readonly rect fullRegion;
            private readonly GUI.Styles.GUIStyle codeFoldPlus = new GUI.Styles.GUIStyle();
            private readonly GUI.Styles.GUIStyle codeFoldPlusOver = new GUI.Styles.GUIStyle();
            private readonly GUI.Styles.GUIStyle codeFoldMinus = new GUI.Styles.GUIStyle();
            private readonly GUI.Styles.GUIStyle codeFoldMinusOver = new GUI.Styles.GUIStyle();
            private readonly Graphics.TextureRef parentIcon;
            private readonly Graphics.TextureRef lockIcon;
            private readonly ContextMenu menu;
            /// <summary>
            /// Used for header text when the theme defines no GutterDocumentDivider colour.
            /// </summary>
            private static readonly Colour DefaultColor = new Colour(62, 184, 230, 255);

            /// <summary>
            /// Read from the theme on every access, so it follows font changes.
            /// </summary>
            private int LineHeight => TextEditorPanel.Theme.LineHeight;

            public HeaderGadget(DocumentLink documentLink, DocumentWindow_FoldingPanel foldingPanel) {
                this.documentLink = documentLink ?? throw new ArgumentNullException(nameof(documentLink));
                this.foldingPanel = foldingPanel ?? throw new ArgumentNullException(nameof(foldingPanel));

                // Localised once at construction, with NameArguments passed as a single argument.
                this.label = Language.GetString(documentLink.Name, new object[] { documentLink.NameArguments });
                // Inherited means the resource is an event, the window shows an object, and the
                // event's parent is not that window's object.
                this.isInheritedEvent = (documentLink.Resource is GMEvent evt) && foldingPanel.Window.Resource is GMObject && evt.parent != foldingPanel.Window.Resource;

                if (documentLink.IconPath != null) {
                    fontIcon = IconTTF.FromString(documentLink.IconPath);
                    // The icon is drawn one point larger than its parsed size.
                    fontIcon.FontSize++;
                }

                if (isInheritedEvent) {
                    fontIconDownArrow = IconTTF.FromString("[\"General_IDE_Icons\", \"IDE_icon_arrow_down\"]");
                    fontIconDownArrow.FontSize = 7;

                    ImageRef parentImage = ImageManager.Load(GUIStyle.ResolveGUIPath(RalvoVel.Combine("Images", "MenuIcons", "icon_IDE_parent.png")), false);
                    parentIcon = TextureManager.Create(parentImage);
                    
                    // quad is created only for an inherited event. Mouse handling uses
                    // quad being non-null to decide whether the event button exists.
                    quad = new rect(0, 0, LineHeight - 6, LineHeight - 6);
                    // Source region of the 32×32 parent image.
                    fullRegion = new rect(0, 0, 32, 32, false);

                    menu = new ContextMenu();
                    menu.AddLocalisedEntry("ObjectEditor_OpenParentObject", ContextMenu_OpenParentEvent);
                    menu.AddLocalisedEntry("ObjectEditor_InheritParentEvent", ContextMenu_InheritParentEvent);
                    menu.AddLocalisedEntry("ObjectEditor_OverrideParentEvent", ContextMenu_OverrideParentEvent);
                }

                // The lock icon is loaded only if the document exists and is read-only when the
                // header is created.
                Document doc = DocumentManager.FindDocument(documentLink.Resource);

                if (doc != null && doc.Lines.ReadOnly) {
                    ImageRef lockImage = ImageManager.Load(GUIStyle.ResolveGUIPath(RalvoVel.Combine("Window", "Lock32.png")), false);
                    lockIcon = TextureManager.Create(lockImage);
                }
                
                // At least 320 px wide, full width otherwise, one editor line tall.
                MinWidth = new GUIAlignmentInput(320, eGUIAlignmentMode.Pixel);
                Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage);
                Height = new GUIAlignmentInput(LineHeight, eGUIAlignmentMode.Pixel);

                // The style names have to be changed to the ones used in the children documents
                codeFoldPlus.StyleName = "text_editor_code_fold_plus";
                codeFoldPlusOver.StyleName = "text_editor_code_fold_plus_over";
                codeFoldMinus.StyleName = "text_editor_code_fold_minus";
                codeFoldMinusOver.StyleName = "text_editor_code_fold_minus_over";

                // Subscribes the render, mouse move, mouse down and focus handlers.
                OnClientRender.DoEveryTime(DocumentFoldingGadget_Render);
                OnMouseMove.DoEveryTime(DocumentFoldingGadget_MouseMoveEvent);
                OnMouseDown.DoEveryTime(DocumentFoldingGadget_MouseDownEvent);
                OnFocus.DoEveryTime(DocumentFoldingGadget_OnFocus);

                // Each scroll panel layout update recomputes the minimum width.
                foldingPanel.Window.ScrollPanel.OnLayoutUpdate.DoEveryTime(ScrollPanel_OnLayoutUpdate);
                TextEditorPanel.Options.OnChange.DoEveryTime(Options_OnChange);
            }

			private void Options_OnChange(List<string> changed) {
                // Only the font matters here, since it alone changes LineHeight.
                if (!changed.Contains("cloud.Code Editor 2.Theme.font")) 
                    return;

                // This is required because the editor options have a dirty/reflow flag delay
                WindowManager.OnPostLayout.DoOnce(delegate {
                    // Applied after layout, once the new LineHeight is in effect.
                    Height = new GUIAlignmentInput(LineHeight, eGUIAlignmentMode.Pixel);
                    DirtyLayout();
                });
            }

            public override void Destroy() {
                // Removes the options subscription before the base destroy.
                TextEditorPanel.Options.OnChange.Remove(Options_OnChange);
                base.Destroy();
            }

            /// <summary>
            /// Keeps the header at least as wide as the scroll area.
            /// </summary>
            /// <param name="__updated">if set to <c>true</c> [updated].</param>
            /// <param name="__contentarea">The contentarea.</param>
            /// <param name="__cliparea">The cliparea.</param>
			private void ScrollPanel_OnLayoutUpdate(bool __updated, rect __contentarea, rect __cliparea) {
                // Takes the wider of the scrolled area and the visible area, e.g. 1500 vs 900 px
                // gives 1500, so the header spans scrolled content too.
                float newWidth = Math.Max(foldingPanel.Window.ScrollPanel.TotalScrollAreaRect.w,
                    foldingPanel.Window.ScrollPanel.AbsoluteContentRect.w);

                MinWidth = new GUIAlignmentInput(newWidth, eGUIAlignmentMode.Pixel);
            }

            private void DocumentFoldingGadget_OnFocus(bool focus) {
                // Text alpha depends on focus, so a focus change forces a redraw.
                RequireRender = true;
            }

            private void DocumentFoldingGadget_MouseDownEvent(float mousex, float mousey, eMouseButtons buttons) {
                // Hit test for the event button: quad grown 3 px left and up and 13 × DPI px right
                // to include the arrow; the menu opens one line below the button's top.
                if (quad != null && (buttons & eMouseButtons.Left) != 0 && mousex >= quad.left - 3f && mousex < quad.right + 13f * GUILayout.DPIPixelToScreenConversion &&
                    mousey >= quad.top - 3f && mousey <= quad.bottom) {
                    menu.ActivateMenuAtDesktopPos((int) (quad.x + AbsoluteContentRect.x), (int) (quad.y + LineHeight + AbsoluteContentRect.y), this);
                }
                else if (isHovering) {
                    if ((buttons & eMouseButtons.Left) != 0) {
                        foldingPanel.Toggle();
                    }
                    else if ((buttons & eMouseButtons.Right) != 0) {
                        // The right-click command runs only if the window's resource provides text
                        // and defines a command.
                        if (foldingPanel.Window.Resource is IProvideText provideText && provideText.DocumentContextMenuCommand != null) {
                            Command.execute(provideText.DocumentContextMenuCommand, documentLink.Resource, foldingPanel);
                        }
                    }
                }
            }

            private void DocumentFoldingGadget_MouseMoveEvent(float mousex, float mousey, eMouseButtons buttons) {
                // Uses the layout's relative area rect at index 1.
                rect curRect = Layout.GetRelativeAreaRect(1);
                float x = mousex;
                float y = mousey;

                // Always expect the width to some range, to prevent flickering
                float w = foldAreaWidth.value + 2;
                // Before the first render, width is 0, so the hover width is 11 + 2 = 13 px.
                float maxW = Math.Max(width, w);

                bool oldHover = isHovering;
                // The hover region runs from x = 0 to curRect.x + maxW, and one line down from
                // curRect.top.
                isHovering = x >= 0f && x < 0f + curRect.x + maxW && y >= curRect.top && y <= curRect.top + LineHeight;

                if (oldHover != isHovering) {
                    RequireRender = true;
                }

                bool oldEventHover = isEventHovering;
                // Same enlarged rectangle as the mouse-down test.
                isEventHovering = quad != null && x >= quad.left - 3f && x < quad.right + 13f * GUILayout.DPIPixelToScreenConversion &&
                                  y >= quad.top - 3f && y <= quad.bottom;

                if (oldEventHover != isEventHovering) {
                    RequireRender = true;
                }

                //Fold button has priority, otherwise you end up in situations where you are blocked from expanding/
                //collapsing the fold since the coordinates overlap in the way
                if (isEventHovering) {
                    // Over the event button, fold hover is cleared so a left click opens the menu
                    // and does not also toggle.
                    isHovering = false;
                }
            }

            private void DocumentFoldingGadget_Render(TimeSpan deltaTime, rect contentArea) {
                float w = foldAreaWidth.value;
                // The button's height comes from the plus style.
                float h = codeFoldPlus.Height.value;

                float m = foldAreaMargin.value;

                float y = contentArea.y;
                // Starts past the horizontal scroll and half the 4 px margin, i.e. 2 px in.
                float x = foldingPanel.Window.ScrollPanel.HorizontalScrollValue + contentArea.x + m / 2f;

                // Kept so the socket line can subtract the width already used.
                float origX = x;

                // Check to see if we can render the gutter frame
                if (foldingPanel.FocusGadget is TextEditorPanel textPanel) {
                    // The gutter frame is drawn at the scrolled position, as in the padding rows.
                    contentArea.x += foldingPanel.Window.ScrollPanel.HorizontalScrollValue;

                    textPanel.RenderGutterFrame(contentArea, textPanel.Focused);

                    // if we have a bookmark rail, use that as x offset
                    if (textPanel.GetGutterRail(TextEditorComponent.RailTogglables) is TextEditorPanel.GutterRail rail) {
                        // With a gutter rail, the fold button is moved to the rail's X offset.
                        x += rail.X;
                    }
                }

                GUI.Styles.GUIStyle selectedStyle;
                // Centres the button in the line, e.g. (20 − 9) / 2 = 5.5, truncated to y + 5.
                int finalY = (int) (y + (LineHeight - h) / 2);

                if (foldingPanel.IsCollapsed) {
                    // Render plus
                    selectedStyle = isHovering ? this.codeFoldPlusOver : this.codeFoldPlus;
                } else {
                    // Render minus

                    // Button, deliberately rendering on top of gutter, otherwise we have to bring the main gutter up AND have it look
                    // weird when the panel is expanded
                    selectedStyle = isHovering ? this.codeFoldMinusOver : this.codeFoldMinus;
                    // An expanded panel gets a filled background behind its button, using the
                    // divider colour while hovered.
                    Colour background = isHovering ? TextEditorPanel.Theme.TmTheme.GutterDivider : TextEditorPanel.Theme.TmTheme.Background;
                    Scene.DrawQuad(x, finalY, w, h, background);
                }

                // A 1 px vertical divider through the button's centre, reaching up from the line
                // above.
                Scene.DrawQuad(x + w / 2f, y - LineHeight, 1f, LineHeight + 2, TextEditorPanel.Theme.TmTheme.GutterDivider);

                // Frame
                selectedStyle.Frame.RenderFrame(x, finalY, w, h, selectedStyle.ContentColour);

                // Text
                TextEditorPanel.Theme.MatchRule(null, out Colour _, out Colour _, out HbFontFace headerFont, out SolbeTec.TextEditor2.TextMate.FontStyle _);

                // Falls back to DefaultColor when the theme has no divider colour.
                Colour textColour = TextEditorPanel.Theme.TmTheme.GutterDocumentDivider ?? DefaultColor;
                // Bold variant of the theme's font, or the default face if none exists.
                HbFontFace font = HbFontManager.GetFont(headerFont.FaceInfo.FullName, StyleFlags.Bold) ?? HbFontManager.DefaultFace;

                // Text is dimmed to 0.8 alpha when collapsed, or when neither the header nor the
                // wrapped gadget has focus.
                if (foldingPanel.IsCollapsed || !HasFocus && foldingPanel.FocusGadget?.HasFocus != true) {
                    textColour = new Colour(textColour);
                    textColour.alphaf = 0.8f;
                }

                // Moves past the fold area plus a 9 px gap.
                x += foldAreaWidth.value + 9;

                if (fontIcon != null) {
                    HbFontFace iconFont = HbFontManager.GetFont(fontIcon.FontName);
                    // Text.Draw returns the drawn width, which advances x; the icon sits a sixth
                    // of a line lower.
                    x += Text.Draw((int) x, (int) y + (LineHeight / 6), ((char) fontIcon.Glyph).ToString(), iconFont, TextEditorPanel.Theme.Font.Size, textColour);
                    x += 8;
                }

                x += Text.Draw((int) x, (int) y - 1, label, font, TextEditorPanel.Theme.Font.Size, textColour);

                // Stored for the next mouse move, which uses it as the fold hover width.
                width = x + 120;

                if (lockIcon != null) {
                    x += 6;
                    // The lock icon uses its own rectangle, so quad stays reserved for the
                    // inherited event button and its hit testing.
                    rect lockQuad = new rect(x, y, 16 * GUILayout.DPIPixelToScreenConversion, 16 * GUILayout.DPIPixelToScreenConversion);
                    // The lock is drawn at 16 × DPI px from the full 32×32 texture, tinted grey.
                    Scene.DrawTexturedQuadRegion(lockIcon, lockQuad, new rect(0, 0, 32, 32, false), new Colour(97, 97, 97));
                    x += lockQuad.w;
                }

                // A 13 px gap before the event button or the socket line.
                x += 13;

                // Inherited icon
                if (isInheritedEvent) {
                    // The hit area is updated each frame so mouse tests follow the button.
                    quad.x = x + 3;
                    quad.y = y + 2;
                    quad.w = LineHeight - 4;
                    quad.h = quad.w;

                    if (isEventHovering) {
                        // A translucent white highlight while the pointer is over the button.
                        Scene.DrawQuad(x, y, LineHeight + 13f * GUILayout.DPIPixelToScreenConversion, LineHeight + 2f * GUILayout.DPIPixelToScreenConversion, new Colour(255, 255, 255, 80));
                    }

                    // A gray box of width LineHeight + 13 × DPI, split by a line at LineHeight + 2
                    // × DPI from the icon's part to the arrow's part.
                    Scene.DrawBox(x, y, LineHeight + 13f * GUILayout.DPIPixelToScreenConversion, LineHeight, Colour.Gray, null, 1f);
                    Scene.DrawLine(x + LineHeight + 2f * GUILayout.DPIPixelToScreenConversion, y + 2f * GUILayout.DPIPixelToScreenConversion,
                        x + LineHeight + 2f * GUILayout.DPIPixelToScreenConversion, y + LineHeight, 1f, Colour.Gray);

                    Scene.DrawTexturedQuadRegion(parentIcon, quad, fullRegion, textColour);

                    HbFontFace downFont = HbFontManager.GetFont(fontIconDownArrow.FontName);
                    // The down-arrow glyph goes to the right of the split, centred vertically.
                    Text.Draw((int) (x + LineHeight + 4 * GUILayout.DPIPixelToScreenConversion), (int) (y + LineHeight / 2f - 3 * GUILayout.DPIPixelToScreenConversion),
                        ((char) fontIconDownArrow.Glyph).ToString(), downFont, (int) (5 * GUILayout.DPIPixelToScreenConversion), Colour.Gray);

                    // Moves x past the whole button and lowers y by one pixel for the socket line.
                    x += LineHeight;
                    x += 12 + 13f * GUILayout.DPIPixelToScreenConversion;
                    y++;
                }


                // The socket line under the event line
                int lineThickness = Math.Max(1, (int) Math.Ceiling(1 * GUILayout.DPIPixelToScreenConversion));
                // Runs from x to the clip width less the width used since origX and 12 px more; it
                // is at least 1 px thick.
                Scene.DrawQuad(x, y + LineHeight / 2f, foldingPanel.Window.ScrollPanel.AbsoluteClipRect.w - (x - origX) - 12,
                    lineThickness, textColour);
            }

            private void ContextMenu_OpenParentEvent() {
                // Does nothing unless the event's parent is an object.
                if (!(documentLink.Resource is GMEvent evt) || !(evt.parent is GMObject collisionObject))
                    return;

                if (foldingPanel.FocusGadget is TextEditorPanel textPanel) {
                    // Cursor history is pushed in both the current panel and the target panel
                    // before focus moves.
                    textPanel.Cursor.PushHistory();
                }

                // Opens or reuses a workspace for the parent object and finds its panel for the
                // same event; a missing workspace or panel gives null.
                DocumentWorkspace window = DocumentWorkspaceManager.OpenExistingOrNew(collisionObject);
                TextEditorPanel panel = window?.GetPanelForAsset<TextEditorPanel>(evt);
                panel?.Cursor.PushHistory();
                IDE.WindowManager.SetFocus(panel, true);
            }

            private void ContextMenu_InheritParentEvent() {
                if (!(documentLink.Resource is GMEvent curEvent))
                    return;

                // Inherit and override differ only in the flag passed to AddNewEvent.
                AddNewEvent(curEvent.eventType, curEvent.eventNum, curEvent.collisionObjectId, true);
            }

            private void ContextMenu_OverrideParentEvent() {
                if (!(documentLink.Resource is GMEvent curEvent))
                    return;

                // Passes false where the inherit entry passes true.
                AddNewEvent(curEvent.eventType, curEvent.eventNum, curEvent.collisionObjectId, false);
            }

            /// <summary>
            /// Adds the event to the window's object only when no matching event exists; otherwise
            /// the existing event's panel is focused.
            /// </summary>
            private void AddNewEvent(int nEventNum, int nSubEvent, GMObject collisionObject, bool inheritEvent) {
                DocumentWindow window = foldingPanel.Window;

                if (!(window.Resource is GMObject gmObject))
                    return;

                // Fetched before the guard and captured by OnSelect.
                GMObjectAdapter adapter = gmObject.adapter<GMObjectAdapter>();

                GMEvent evt = gmObject.FindEvent(nEventNum, nSubEvent, collisionObject);

                // Guard: The event already exists, let's not overwrite it
                if (evt != null) {
                    // An existing event with the same values is never replaced; only its panel is
                    // focused.
                    TextEditorPanel panel = window.GetPanelForAsset<TextEditorPanel>(evt);
                    IDE.WindowManager.SetFocus(panel, true);
                    return;
                }

                void OnSelect() {
                    // The default content depends on whether the parent event is inherited.
                    string content = adapter.GetDefaultEventContent(inheritEvent);

                    adapter.AddNewEvent(nEventNum, nSubEvent, collisionObject, null, content);

                    // Refreshes the window so the new event appears.
                    window.RefreshView(false);
                }

                // The event is created only when the language-select dialog calls OnSelect.
                IDE.ScriptLangSelect.ShowDialog(OnSelect, _srcGadget: this);
            }
        }
    }
}
