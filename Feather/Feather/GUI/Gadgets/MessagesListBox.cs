/*
 * Shows a project's lint messages as a sortable, filterable list of rows with icon, code, message,
 * resource, line and column columns, and lets the user select, copy and jump to them. Refresh
 * gathers messages from every resource context of the project, counts them by severity, drops
 * filtered ones and sorts the rest. The layout handler sizes the gadget to the row count, and the
 * render handler draws only the rows near the scroll window. Column x positions come from the
 * header grid, and the row index under the mouse is derived from the same row height. The messages
 * list is guarded by padLock and shared by refresh, sorting, hit testing and drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Core.CoreOS.Input;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;
using SolbeTec.Utils;

namespace DalroMex.Feather.GUI.Gadgets
{
    public sealed class MessagesListBox : GUIBase
    {
        /// <summary>
        /// Extra pixels added to the font height to give each row's height; the hit test, layout
        /// height and render all use FontHeight + RowMargin.
        /// </summary>
        private const int RowMargin = 8;
        private LintMessageSortBy sortByMethod;
        private string filterText;
        private bool filterErrors;
        private bool filterWarns;
        private bool filterSuggestions;
        /// <summary>
        /// Row under the pointer, drawn with MouseOverColour; null when the pointer is over no row
        /// or has left the gadget.
        /// </summary>
        private LintMessage mouseOverMessage;

        /// <summary>
        /// Messages currently displayed, already filtered and sorted; index i is drawn at y = i *
        /// row height, so the hit test maps a row number straight back into this list.
        /// </summary>
        private readonly List<LintMessage> messages;
        /// <summary>
        /// Selection kept by message identity, not by row, so it keeps the same messages through a
        /// re-sort.
        /// </summary>
        private readonly HashSet<LintMessage> selectedMessages;
        private readonly Grid headerGrid;
        private readonly ScrollPanel scrollPanel;
        /// <summary>
        /// Lock taken around every read or rewrite of messages, so a refresh or re-sort is never
        /// seen half done by the hit test, layout or render.
        /// </summary>
        private readonly object padLock;

        // STATIC
        private static readonly Dictionary<LintType, TextureRef> Icons;
        /// <summary>
        /// One rect reused by RenderBackPlate for every plate drawn, instead of a new one per call.
        /// </summary>
        private static readonly rect BpArea = new rect();

        [CSS("font", "Font used for drawing this label")]
        public FontTTF Font { get; set; }
        
        [CSS("selection_colour", "controls the colour of the highlight behind the selected gadget")]
        public Colour HighlightColour { get; set; } = Colour.DarkBlue;
        
        [CSS("mouse_over_colour", "controls the colour of the highlight behind the gadget the dragged gadget is currently over")]
        public Colour MouseOverColour { get; set; } = Colour.Blue;
        
        /// <summary>
        /// Re-sorts the existing list in place without re-reading the project; filters stay as they
        /// are.
        /// </summary>
        public LintMessageSortBy SortByMethod {
            get => sortByMethod;
            set {
                if (sortByMethod == value)
                    return;
                sortByMethod = value;
                lock (padLock) {
                    SortMessages(messages, value);
                }

                DirtyLayout();
            }
        }

        /// <summary>
        /// A null or empty value is stored as null, which IsMessageFiltered treats as no text
        /// filter; other values are trimmed before use.
        /// </summary>
        public string FilterText {
            get => filterText;
            set {
                if (filterText == value)
                    return;
                filterText = string.IsNullOrEmpty(value) ? null : value.Trim();
                this.Refresh();
            }
        }

        /// <summary>
        /// True hides error messages; the three severity flags exclude rather than include.
        /// </summary>
        public bool FilterErrors {
            get => filterErrors;
            set {
                if (filterErrors == value)
                    return;
                filterErrors = value;
                this.Refresh();
            }
        }

        public bool FilterWarns {
            get => filterWarns;
            set {
                if (filterWarns == value)
                    return;
                filterWarns = value;
                this.Refresh();
            }
        }

        public bool FilterSuggestions {
            get => filterSuggestions;
            set {
                if (filterSuggestions == value)
                    return;
                filterSuggestions = value;
                this.Refresh();
            }
        }

        /// <summary>
        /// Counts every Error message found by the last Refresh, filtered or not; Clear leaves the
        /// three counts unchanged.
        /// </summary>
        public int ErrorCount { get; private set; }
        public int WarnCount { get; private set; }
        public int SuggestionCount { get; private set; }

        /// <summary>
        /// Loads one icon for each of Error, Warn and Suggestion. Ignore has no entry, which is
        /// fine only because IsMessageFiltered always drops Ignore messages before they can be
        /// rendered.
        /// </summary>
        static MessagesListBox() {
            Icons = new Dictionary<LintType, TextureRef>() {
                {LintType.Error, LoadTexture("${current_skin}", "Images", "Feather", "LintError.png")},
                {LintType.Warn, LoadTexture("${current_skin}", "Images", "Feather", "LintWarn.png")},
                {LintType.Suggestion, LoadTexture("${current_skin}", "Images", "Feather", "LintSuggestion.png")}
            };
        }
        
        /// <summary>
        /// The header grid is required because every render reads the left edges of its cells 1 to
        /// 5 in row 0 to place the columns. The scroll panel supplies the scroll value and page
        /// size used to pick visible rows.
        /// </summary>
        public MessagesListBox(Grid headerGrid, ScrollPanel scrollPanel) : base("grid_container") {
            if (headerGrid == null)
                throw new ArgumentNullException(nameof(headerGrid));
            this.Font = IDE.Font;
            this.messages = new List<LintMessage>(256);
            this.selectedMessages = new HashSet<LintMessage>(4);
            this.headerGrid = headerGrid;
            this.scrollPanel = scrollPanel;
            this.padLock = new object();
            
            this.OnLayoutUpdate += this.HandleOnLayoutUpdate;
            this.OnRender += this.HandleOnRender;
            // The double click and mouse over handlers are attached with DoEveryTime, while the
            // others use ordinary event subscription.
            this.OnMouseLeftDoubleClick.DoEveryTime(this.HandleMouseLeftDoubleClick);
            this.OnMouseDown += this.HandleMouseDown;
            this.OnMouseOver.DoEveryTime(this.HandleMouseOver);
            this.OnMouseMove += this.HandleMouseMove;
        }

        /// <summary>
        /// Rebuilds the list from scratch: severity counts are taken over all messages before
        /// filtering, so they show totals even when types are hidden, and Ignore messages count
        /// toward none. Pass false to skip the layout refresh when the caller updates the UI
        /// itself.
        /// </summary>
        public void Refresh(bool refreshUi = true) {
            lock (this.padLock) {
                ResourceContextCollection contexts = FeatherModule.Instance.Project.Contexts;
                this.messages.Clear();
                int errors = 0, warns = 0, suggestions = 0;
                for (int j = 0; j < contexts.Count; j++) {
                    ResourceContext context = contexts[j];
                    for (int i = 0; i < context.Messages.Count; i++) {
                        LintMessage message = context.Messages[i];
                        if (message.Type == LintType.Error)
                            errors++;
                        else if (message.Type == LintType.Warn)
                            warns++;
                        else if (message.Type == LintType.Suggestion)
                            suggestions++;

                        if (!this.IsMessageFiltered(message))
                            this.messages.Add(message);
                    }
                }

                this.ErrorCount = errors;
                this.WarnCount = warns;
                this.SuggestionCount = suggestions;
                // Sorting happens inside the same lock as the rebuild, so no reader sees the list
                // filled but unsorted.
                SortMessages(this.messages, this.sortByMethod);
            }

            if (refreshUi)
                this.DirtyLayout();
        }

        public void Clear() {
            lock (this.padLock)
                this.messages.Clear();
            this.DirtyLayout();
        }

        /// <summary>
        /// Writes one line per selected message: first letter of the type name, code, content,
        /// resource name and line:column, separated by spaces. Lines follow HashSet enumeration
        /// order, not the on-screen order.
        /// </summary>
        public void CopySelectedMessagesToClipboard() {
            StringBuilder sb = new StringBuilder(this.selectedMessages.Count * 64);
            foreach (LintMessage message in this.selectedMessages) {
                sb.Append(message.Type.ToString()[0]);
                sb.Append(' ');
                sb.Append(message.Code);
                sb.Append(' ');
                sb.Append(message.Content);
                sb.Append(' ');
                sb.Append(message.ResourceName);
                sb.Append(' ');
                sb.Append(message.StartToken.Line);
                sb.Append(':');
                sb.Append(message.StartToken.Column);
                sb.Append('\n');
            }

            string error = null;
            SystemClipboard.SetText(sb.ToString(), ref error);
        }

        /// <summary>
        /// Selects only the rows that survived filtering, not every message in the project.
        /// </summary>
        public void SelectAll() {
            this.selectedMessages.Clear();
            lock (this.padLock)
                foreach (LintMessage message in this.messages)
                    this.selectedMessages.Add(message);
            this.DirtyLayout();
        }

        public void ClearAll() {
            this.selectedMessages.Clear();
            this.DirtyLayout();
        }

        private void HandleMouseMove(float mouseX, float mouseY, eMouseButtons buttons) {
            // Uses the window manager's live pointer position instead of the event arguments to
            // decide whether the pointer has left; when it has, the hover highlight is dropped.
            if (!WindowManager.MouseIsOverGadget(this, WindowManager.MouseX, WindowManager.MouseY) && mouseOverMessage != null) {
                mouseOverMessage = null;
                DirtyLayout();
            }
        }

        private void HandleMouseDown(float mouseX, float mouseY, eMouseButtons buttons) {
            // Left click without Ctrl replaces the selection; with Ctrl it adds. A click below the
            // last row with no Ctrl just clears the selection.
            if (buttons.HasFlag(eMouseButtons.Left)) {
                if (!KeyboardManager.IsKeyDown(Key.LeftControl) && !KeyboardManager.IsKeyDown(Key.RightControl))
                    this.selectedMessages.Clear();
                LintMessage message = this.GetMouseOverGadget(mouseX, mouseY);
                if (message != null)
                    this.selectedMessages.Add(message);
                this.DirtyLayout();
            }
            else if (buttons.HasFlag(eMouseButtons.Right)) {
                LintMessage gadget = this.GetMouseOverGadget(mouseX, mouseY);
                if (this.selectedMessages.Count == 1)
                    this.selectedMessages.Clear();
                if (gadget != null)
                    this.selectedMessages.Add(gadget);
                this.DirtyLayout();
                // The menu is built after the selection update because it offers the per-message
                // entries only when exactly one message ends up selected.
                this.InvokeContextMenu();
            }
        }
        
        private void HandleMouseOver(float mouseX, float mouseY, eMouseButtons buttons) {
            LintMessage mouseOverMessage = this.GetMouseOverGadget(mouseX, mouseY);
            if (mouseOverMessage != this.mouseOverMessage) {
                this.mouseOverMessage = mouseOverMessage;
                this.DirtyLayout();
            }
        }

        /// <summary>
        /// Jumps to the message's place in its document, then selects it using the same Ctrl rule
        /// as a left click.
        /// </summary>
        private void HandleMouseLeftDoubleClick(float mouseX, float mouseY, eMouseButtons buttons) {
            LintMessage message = this.GetMouseOverGadget(mouseX, mouseY);
            if (message != null) {
                message.GoToInDocument();
                if (!KeyboardManager.IsKeyDown(Key.LeftControl) && !KeyboardManager.IsKeyDown(Key.RightControl))
                    this.selectedMessages.Clear();
                this.selectedMessages.Add(message);
                this.DirtyLayout();
            }
        }

        /// <summary>
        /// Ignores its arguments and uses WindowManager.MouseY. Row = distance below the content
        /// top divided by row height, truncated; with FontHeight 16 the row height is 24, so a
        /// pointer 50 px down gives row 2, the third message. Rows past the end give null.
        /// </summary>
        private LintMessage GetMouseOverGadget(float mouseX, float mouseY) {
            int row = (int) ((WindowManager.MouseY - this.Layout.AbsoluteContentRect.y) / (Font.FontHeight + RowMargin));
            lock (this.padLock)
                return row >= 0 && row < this.messages.Count ? this.messages[row] : null;
        }

        private void HandleOnLayoutUpdate(bool updated, rect contentArea, rect clipArea) {
            // Nothing to do unless the layout was actually recomputed.
            if (!updated) {
                return;
            }

            float area;
            // Total height needed for all rows; for 100 messages at 24 px that is 2400.
            lock (this.padLock)
                area = this.messages.Count * (Font.FontHeight + RowMargin);
                
            // Passes the gap between the needed height and the current content height, so the
            // gadget's area matches the row count and the scroll panel can scroll through every
            // row.
            this.Layout.AdjustAreaDimensions(DPIPixelToScreenConversion, 0, area - contentArea.h);
            this.Layout.AdjustAreaPositions(0, -(contentArea.y - (area - contentArea.h)));
        }

        private void HandleOnRender(TimeSpan deltaTime, rect contentArea) {
            // calculate what messages are actually visible
            float scroll = this.scrollPanel.VerticalScrollValue;
            // Scroll top and bottom share the same coordinates as row tops (i * rowHeight), which
            // is why they can be compared directly.
            float scrollBottom = scroll + this.scrollPanel.VerticalPageSize;
            float rowHeight = Font.FontHeight + RowMargin;
            // Text in each column starts 6 px right of its header cell's left edge, so the rows
            // stay aligned with the header when columns are resized.
            float codeColumnLeft = this.headerGrid[1, 0].Left.value + 6; // header.column.code.x
            float msgColumnLeft = this.headerGrid[2, 0].Left.value + 6 ; // header.column.msg.x
            float resColumnLeft = this.headerGrid[3, 0].Left.value + 6; // header.column.res.x
            float lineColumnLeft = this.headerGrid[4, 0].Left.value + 6; // header.column.line.x
            float colColumnLeft = this.headerGrid[5, 0].Left.value + 6; // header.column.col.x

            lock (this.padLock) {
                // One extra row is rendered on each side. Example: row height 24, scroll 100, page
                // 200: first = max(0, 4 - 1) = 3, last = min(count, 12 + 1) = 13, exclusive.
                int firstRowToRender = Math.Max(0, (int) (scroll / rowHeight) - 1);
                int lastRowToRender = Math.Min(messages.Count, (int) (scrollBottom / rowHeight) + 1);
                for (int i = firstRowToRender; i < lastRowToRender && i < lastRowToRender; i++) {
                    float top = i * rowHeight;
                    LintMessage message = this.messages[i];
                    // Rows fully above or below the visible band are skipped, leaving only the
                    // rows that at least partly show.
                    if (top + rowHeight < scroll || top > scrollBottom)
                        continue;

                    // Hover wins over selection. Unhighlighted rows keep MarginColour, which is
                    // also the colour the back plates use to hide overflowing text.
                    Colour backgroundColor = this.MarginColour;
                    if (message == this.mouseOverMessage) {
                        backgroundColor = this.MouseOverColour;
                        Scene.DrawQuad(contentArea.left, top, contentArea.w, rowHeight, backgroundColor);
                    }
                    else if (this.selectedMessages.Contains(message)) {
                        backgroundColor = HighlightColour;
                        Scene.DrawQuad(contentArea.left, top, contentArea.w, rowHeight, backgroundColor);
                    }

                    float textY = top + 4;
                    
                    // Passing default for both sizes makes them null, so the severity icon is
                    // drawn at its texture's own size.
                    RenderTexture(MessagesListBox.Icons[message.Type], contentArea.left + 8, textY, default, default, null, Colour.White);
                    // DrawOrderedText's result is passed as the text width. If the code is wider
                    // than its column, the plate from 18 px before the message column's text to
                    // the right edge hides the overflow. Columns are drawn left to right so each
                    // later column paints over the previous column's plate.
                    RenderBackPlate(TextRenderer.DrawOrderedText(message.Code, codeColumnLeft, textY, this.Font, eFontAlign.Left | eFontAlign.Left, eFontAlign.LimitWidth, this.ContentColour), rowHeight, top, codeColumnLeft, msgColumnLeft - 18, contentArea.right, backgroundColor);
                    RenderBackPlate(TextRenderer.DrawOrderedText(message.Content, msgColumnLeft, textY, this.Font, eFontAlign.Left | eFontAlign.Left, eFontAlign.LimitWidth, this.ContentColour), rowHeight, top, msgColumnLeft, resColumnLeft - 18, contentArea.right, backgroundColor);

                    // draw res icon if present
                    TextureRef resIcon = message.Icon;
                    if (resIcon != null) {
                        int iconWidth, iconHeight, offsetX, offsetY;
                        // Fits the icon region into a 16 px square, keeping its aspect and
                        // centring it. A 8x16 region gives 8x16 at x offset 4; a 32x16 region
                        // gives 16x8 at y offset 4; a square region fills it.
                        if (message.IconRegion.w < message.IconRegion.h) {
                            iconWidth = (int)((float)message.IconRegion.w / message.IconRegion.h * 16);
                            iconHeight = 16;
                            offsetX = (16 - iconWidth) / 2;
                            offsetY = 0;
                        }
                        else {
                            iconWidth = 16;
                            iconHeight = (int)((float)message.IconRegion.h / (float)message.IconRegion.w * 16);
                            offsetX = 0;
                            offsetY = (16 - iconHeight) / 2;
                        }

                        RenderTexture(resIcon, resColumnLeft + offsetX, textY + offsetY, iconWidth, iconHeight, message.IconRegion, StyleManager.DefaultFontIconColour);
                    }

                    // The resource name is shifted by a row height plus 4 px to leave room for the
                    // resource icon drawn at the column's start.
                    RenderBackPlate(TextRenderer.DrawOrderedText(message.ResourceName, resColumnLeft + rowHeight + 4, textY, this.Font, eFontAlign.Left | eFontAlign.Left, eFontAlign.LimitWidth, this.ContentColour), rowHeight, top, resColumnLeft + rowHeight + 4, lineColumnLeft - 18, contentArea.right, backgroundColor);
                    RenderBackPlate(TextRenderer.DrawOrderedText(message.StartToken.Line.ToString(), lineColumnLeft, textY, this.Font, eFontAlign.Left | eFontAlign.Left, eFontAlign.LimitWidth, this.ContentColour), rowHeight, top, lineColumnLeft, colColumnLeft - 18, contentArea.right, backgroundColor);
                    // The last column gets no back plate, so nothing is drawn to its right that
                    // would need covering.
                    TextRenderer.DrawOrderedText(message.StartToken.Column.ToString(), colColumnLeft, textY, this.Font, eFontAlign.Left | eFontAlign.Left, eFontAlign.LimitWidth, this.ContentColour);
                }
            }
        }

        private void InvokeContextMenu() {
            ContextMenu menu = new ContextMenu();
            menu.AddEntry("Copy", null, "CTRL+C", this.CopySelectedMessagesToClipboard);
            menu.AddEntry("Select All", null, "CTRL+A", this.SelectAll);
            
            // The per-message entries appear only for exactly one selected message, because they
            // act on a single code.
            LintMessage message = this.selectedMessages.Count == 1 ? this.selectedMessages.First() : null;
            if (message != null) {
                menu.AddSeparator();
                menu.AddEntry("Go to Issue", message.GoToInDocument);
                ContextMenu subMenu = menu.AddSubMenu("Configure '" + message.Code + "' Severity");
                // Each severity entry rewrites the rule for this message's code in the settings
                // and saves them at once; the list shown here is not rebuilt by this handler.
                subMenu.AddEntry("Error", () => { 
                    FeatherModule.Instance.Settings.LintRule.Get(message.Code).Type = LintType.Error;
                    FeatherModule.Instance.Settings.Save();
                });
                subMenu.AddEntry("Warn", () => { 
                    FeatherModule.Instance.Settings.LintRule.Get(message.Code).Type = LintType.Warn;
                    FeatherModule.Instance.Settings.Save();
                });
                subMenu.AddEntry("Suggestion", () => { 
                    FeatherModule.Instance.Settings.LintRule.Get(message.Code).Type = LintType.Suggestion;
                    FeatherModule.Instance.Settings.Save();
                });
                subMenu.AddEntry("Ignore", () => { 
                    FeatherModule.Instance.Settings.LintRule.Get(message.Code).Type = LintType.Ignore;
                    FeatherModule.Instance.Settings.Save();
                });
                subMenu.AddSeparator();
                subMenu.AddEntry("Go To Preference", () => {
                    // Opens the preferences tree at the severity entry whose path ends in this
                    // message's code.
                    Command.execute("open_prefs_tree", $"cloud.Feather Settings.Message Severity.{message.Code}");
                });
            }
            
            menu.ActivateMenuAtMousePos(this);
        }

        /// <summary>
        /// Does nothing when the text fits, that is when its width is at most bLeft - aLeft.
        /// Otherwise it fills from bLeft to cLeft, the full row height, in backColor to hide text
        /// running past the column.
        /// </summary>
        private static void RenderBackPlate(float width, float height, float top, float aLeft, float bLeft, float cLeft, Colour backColor) {
            if (width > bLeft - aLeft) {
                BpArea.left = bLeft;
                BpArea.w = cLeft - bLeft;
                BpArea.top = top;
                BpArea.h = height;
                TextRenderer.DrawRect(BpArea, backColor);
            }
        }
        
        /// <summary>
        /// Null region maps the whole texture (UV 0..1). Otherwise pixel coordinates are
        /// normalised; a region at x 16, width 16 on a 64 px texture gives u0 0.25 and u1 0.5.
        /// Missing width or height falls back to the texture's own size, not the region's.
        /// </summary>
        private static void RenderTexture(TextureRef texture, float x, float y, float? width, float? height, irect region, Colour color) {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            float u0, v0, u1, v1;
            if (region == null) {
                u0 = 0;
                v0 = 0;
                u1 = 1;
                v1 = 1;
            }
            else {
                float texWidth = texture.width;
                float texHeight = texture.height;
                u0 = region.x / texWidth;
                v0 = region.y / texHeight;
                u1 = (region.x + region.w) / texWidth;
                v1 = (region.y + region.h) / texHeight;
            }
            
            // Room for six vertices, the two triangles RenderImage emits.
            PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.TriList, texture, VertexFormat.Standard2D, 6, "Icon");
            RenderImage(builder, x, y, x + width.GetValueOrDefault(texture.width), y + height.GetValueOrDefault(texture.height), u0, v0, u1, v1, color);
            builder.End();
        }
        
        /// <summary>
        /// Emits a quad as two triangles: top-left, top-right, bottom-right, then bottom-right,
        /// bottom-left, top-left. Each vertex sets position, colour and texture coordinate in that
        /// order.
        /// </summary>
        private static void RenderImage(PrimitiveBuilder builder, float left, float top, float right, float bottom, float u0, float v0, float u1, float v1, Colour col) {
            // Corners are floored to whole pixels so the icon is drawn on exact pixel boundaries.
            left = (float) Math.Floor(left);
            top = (float) Math.Floor(top);
            right = (float) Math.Floor(right);
            bottom = (float) Math.Floor(bottom);

            builder.Position(left, top);
            builder.Colour(col);
            builder.TextureCoordinate(u0, v0);

            builder.Position(right, top);
            builder.Colour(col);
            builder.TextureCoordinate(u1, v0);

            builder.Position(right, bottom);
            builder.Colour(col);
            builder.TextureCoordinate(u1, v1);

            builder.Position(right, bottom);
            builder.Colour(col);
            builder.TextureCoordinate(u1, v1);

            builder.Position(left, bottom);
            builder.Colour(col);
            builder.TextureCoordinate(u0, v1);

            builder.Position(left, top);
            builder.Colour(col);
            builder.TextureCoordinate(u0, v0);
        }

        /// <summary>
        /// Each order is a full chain of tie-breakers, so messages equal on the main key still get
        /// a stable layout. The descending variants reverse only the main key; ties still run in
        /// ascending resource, line and column order. Codes and resource names compare ordinally,
        /// content culture-invariantly. Any other enum value leaves the list unsorted.
        /// </summary>
        private static void SortMessages(List<LintMessage> messages, LintMessageSortBy sortByMethod) {
            switch (sortByMethod) {
                case LintMessageSortBy.Code: messages.Sort((x, y) => {
                    int e = string.Compare(x.Code, y.Code, StringComparison.Ordinal);
                    e = e != 0 ? e : string.CompareOrdinal(x.ResourceName, y.ResourceName);
                    e = e != 0 ? e : x.StartToken.Line.CompareTo(y.StartToken.Line);
                    e = e != 0 ? e : x.StartToken.Column.CompareTo(y.StartToken.Column);
                    e = e != 0 ? e : string.Compare(x.Content, y.Content, StringComparison.InvariantCulture);
                    return e;
                }); break;
                case LintMessageSortBy.CodeDescending: messages.Sort((x, y) => {
                    int e = string.Compare(y.Code, x.Code, StringComparison.Ordinal);
                    e = e != 0 ? e : string.CompareOrdinal(x.ResourceName, y.ResourceName);
                    e = e != 0 ? e : x.StartToken.Line.CompareTo(y.StartToken.Line);
                    e = e != 0 ? e : x.StartToken.Column.CompareTo(y.StartToken.Column);
                    e = e != 0 ? e : string.Compare(x.Content, y.Content, StringComparison.InvariantCulture);
                    return e;
                }); break;
                case LintMessageSortBy.Message: messages.Sort((x, y) => {
                    int e = string.Compare(x.Content, y.Content, StringComparison.InvariantCulture);
                    e = e != 0 ? e : string.CompareOrdinal(x.ResourceName, y.ResourceName);
                    e = e != 0 ? e : x.StartToken.Line.CompareTo(y.StartToken.Line);
                    e = e != 0 ? e : x.StartToken.Column.CompareTo(y.StartToken.Column);
                    e = e != 0 ? e : string.Compare(x.Code, y.Code, StringComparison.Ordinal);
                    return e;
                }); break;
                case LintMessageSortBy.MessageDescending: messages.Sort((x, y) => {
                    int e = string.Compare(y.Content, x.Content, StringComparison.InvariantCulture);
                    e = e != 0 ? e : string.CompareOrdinal(x.ResourceName, y.ResourceName);
                    e = e != 0 ? e : x.StartToken.Line.CompareTo(y.StartToken.Line);
                    e = e != 0 ? e : x.StartToken.Column.CompareTo(y.StartToken.Column);
                    e = e != 0 ? e : string.Compare(x.Code, y.Code, StringComparison.Ordinal);
                    return e;
                }); break;
                case LintMessageSortBy.Resource: messages.Sort((x, y) => {
                    int e = string.CompareOrdinal(x.ResourceName, y.ResourceName);
                    e = e != 0 ? e : x.StartToken.Line.CompareTo(y.StartToken.Line);
                    e = e != 0 ? e : x.StartToken.Column.CompareTo(y.StartToken.Column);
                    e = e != 0 ? e : string.Compare(x.Code, y.Code, StringComparison.Ordinal);
                    e = e != 0 ? e : string.Compare(x.Content, y.Content, StringComparison.InvariantCulture);
                    return e;
                }); break;
                case LintMessageSortBy.ResourceDescending: messages.Sort((x, y) => {
                    int e = string.CompareOrdinal(y.ResourceName, x.ResourceName);
                    e = e != 0 ? e : x.StartToken.Line.CompareTo(y.StartToken.Line);
                    e = e != 0 ? e : x.StartToken.Column.CompareTo(y.StartToken.Column);
                    e = e != 0 ? e : string.Compare(x.Code, y.Code, StringComparison.Ordinal);
                    e = e != 0 ? e : string.Compare(x.Content, y.Content, StringComparison.InvariantCulture);
                    return e;
                }); break;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        private bool IsMessageFiltered(LintMessage message) {
            return this.filterText != null && !this.CheckMessageMatchesFilterText(message) || (
                message.Type == LintType.Ignore
                || message.Type == LintType.Error && this.filterErrors
                || message.Type == LintType.Warn && this.filterWarns
                || message.Type == LintType.Suggestion && this.filterSuggestions);
        }

        /// <summary>
        /// Matches the filter text anywhere in code, content or resource name, case-insensitively;
        /// code uses an ordinal comparison, the other two culture-invariant.
        /// </summary>
        private bool CheckMessageMatchesFilterText(LintMessage message) {
            if (message.Code.IndexOf(this.filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (message.Content.IndexOf(this.filterText, StringComparison.InvariantCultureIgnoreCase) >= 0)
                return true;
            if (message.ResourceName.IndexOf(this.filterText, StringComparison.InvariantCultureIgnoreCase) >= 0)
                return true;
            return false;
        }
        
        /// <summary>
        /// Joins the path segments and loads the image into a texture; used by the static
        /// constructor for the severity icons.
        /// </summary>
        private static TextureRef LoadTexture(params string[] paths) {
            if (paths == null) {
                throw new ArgumentNullException(nameof(paths));
            }

            return TextureManager.Create(ImageManager.Load(RalvoVel.Combine(paths)));
        }
    }
}
