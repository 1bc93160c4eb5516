/*
 * Lets the user type text directly onto the image editor's preview. The text lives in a document
 * and view created by the shared code editor. Each Render draws the text, with its caret, into an
 * offscreen render target, reads the pixels back into Bitmap32, and blends the used part onto the
 * preview image at the box's position between PreviewUpdateBegin and PreviewUpdateEnd. The input
 * area grows with the text and is recomputed from the widest line and the line count. Gaining
 * focus registers the box as the text editor's input source and hooks the per-frame process for
 * caret blinking; losing focus undoes both and stops further rendering.
 */
using System;
using Core.CoreOS.Graphics;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{
    internal class TextInputBox : GUIBase, SolbeTec.GUI.IInputGadget, FendaRen.IDocumentViewer
    {
        /// <summary>
        /// The caret shows for this long and then hides for as long again, giving a 1000 ms cycle.
        /// </summary>
        private const float BLINK_TIME_MS = 500; // 0.5 seconds

        private readonly IImageEditor m_editor;
        private readonly FendaRen.DocumentView m_docView;
        private readonly TextBoxEditorSettings m_settings;
        private readonly TextBoxStyleConfig m_styleConfig;

        private TextureRef m_renderTarget;
        /// <summary>
        /// Top-left of the box on the preview image, plus its current width and height;
        /// AdjustRenderArea rewrites the size.
        /// </summary>
        private readonly irect m_inputArea;
        private readonly ipoint m_mousePos = new ipoint();
        /// <summary>
        /// Milliseconds into the current blink cycle; reset to 0 on focus change and on cursor
        /// movement so the caret reappears at once.
        /// </summary>
        private float m_caretTimer;
        private FontTTF m_font;
        private Colour m_colour;
        private int m_textWidth;
        /// <summary>
        /// Id returned by the editor's AddCursor, or -1 when this box has no I-beam cursor
        /// registered.
        /// </summary>
        private int m_cursorId = -1;

        /// <summary>
        /// Inner margin: text is drawn 2 pixels in from the left and top, and AdjustRenderArea adds
        /// this margin on both sides.
        /// </summary>
        public static readonly point LeftTopOriginPoint = new point(2, 2);

        public irect TextRegion
        {
            get
            {
                // Spans the whole bitmap starting from the box's position; this is the region
                // passed to PreviewUpdateEnd.
                return new irect((int) m_inputArea.x, m_inputArea.y, Bitmap32.Width, Bitmap32.Height);
            }
        }

        public float FontSize { get; set; }
        public string FontName { get; set; }
        public string FontStyleName { get; set; }
        public Data.Bitmap32 Bitmap32 { get; private set; }

        public Colour Colour
        {
            get { return m_colour; }
            set
            {
                m_colour = value;
                // The constructor sets Colour before creating m_styleConfig, so this guard returns
                // early there and the constructor copies the colour into the style itself.
                if (m_styleConfig == null)
                {
                    return;
                }
                m_styleConfig.TextColour = value;
                UpdateFont();
            }
        }

        public int LineHeight { get; private set; }
        public bool IsMouseOver { get; private set; }
        public bool HasFocus { get; private set; }
        public bool AllowCaret { get; set; }
        public bool ShowBoundary { get; set; }
        public bool AA { get; set; }

        public int LineCount
        {
            // Empty text still counts as one line, and a trailing newline adds an empty line.
            get { return Text.Split('\n').Length; }
        }

        public string Text
        {
            get { return m_docView.GetDocument().GetText(); }
            set
            {
                string text = Text;
                // Identical text is not written back to the document.
                if (!text.Equals(value))
                {
                    m_docView.GetDocument().SetText(value);
                }
            }
        }

        public TextInputBox(IImageEditor _editor, int _x, int _y)
        {
            m_editor = _editor;
            FontName = FontManager.DefaultFontFamily;
            FontStyleName = null;
            FontSize = 10;
            ShowBoundary = AA = AllowCaret = true;
            Colour = Colour.Black;
            IsMouseOver = true;
            HasFocus = true;
            m_styleConfig = new TextBoxStyleConfig();
            m_styleConfig.SetFont(FontName, FontSize, 0, FontStyleName, null);
            m_styleConfig.TextColour = Colour;
            m_settings = new MultiLineTextBoxEditorSettings(m_styleConfig);
            FendaRen.CodeEditor editor = TextEditorManager.TheCodeEditor;
            m_docView = editor.CreateDocumentAndView(string.Empty, m_settings, this);
            m_docView.OnCursorMoved += TextBox_OnCursorMoved;
            m_docView.GetDocument().OnDocumentChanged += TextBox_OnDocumentChanged;
            HandleMouseEvents = false; // I act differently for text box stuff
            // Any value change re-renders; this includes the throw at the end of
            // TextBox_OnDocumentChanged, which runs after the area is resized.
            OnValueChanged += a =>
            {
                Render();
            };
            // Runs before the render target exists, so its Render returns early; the first real
            // draw comes from UpdateFont at the end of the constructor.
            FocusChangeEvent(true);
            m_inputArea = new irect(_x, _y);
            // The target runs from the box's position to the preview's bottom-right corner, which
            // is the most the box can grow to; e.g. a 640 x 480 preview with the box at 100, 50
            // gives a 540 x 430 target.
            m_renderTarget = TextureManager.CreateRenderTarget(new ImageRef(
                m_editor.PreviewImage.Width - _x,
                m_editor.PreviewImage.Height - _y), RendererTextureFlags.eRTexture_RenderTarget);
            Bitmap32 = new Bitmap32(m_renderTarget.width, m_renderTarget.height);
            UpdateFont();
        }
        
        public override void Destroy()
        {
            TextureRef.DisposeTexture(ref m_renderTarget);
            WindowManager.OnProcess -= ProcessEvent;
            m_docView.OnCursorMoved -= TextBox_OnCursorMoved;
            m_docView.GetDocument().OnDocumentChanged -= TextBox_OnDocumentChanged;
            RemoveMouseCursor();
            // Clears the text editor's input source only if this box still holds it, leaving any
            // other gadget's registration alone.
            if (TextEditorManager.GetInputSource() == this)
            {
                TextEditorManager.SetInputSource(null, null);
            }
            base.Destroy();
        }

        /// <summary>
        /// Builds style flags from case-insensitive "bold" and "italic" substrings of the style
        /// name, applies font and anti-aliasing to both the render font and the document styling,
        /// then resizes and redraws.
        /// </summary>
        public void UpdateFont()
        {
            eFontStyleFlags styleFlags = eFontStyleFlags.None;
            if (FontStyleName != null)
            {
                if (FontStyleName.ToLower().Contains("bold"))
                {
                    styleFlags |= eFontStyleFlags.Bold;
                }
                if (FontStyleName.ToLower().Contains("italic"))
                {
                    styleFlags |= eFontStyleFlags.Italic;
                }
            }
            m_font = FontManager.GetFont(FontName, FontSize, styleFlags, AA ? eRenderMode.Normal : eRenderMode.Mono, FontStyleName);
            m_styleConfig.SetFont(FontName, FontSize, AA, styleFlags, FontStyleName, null);
            LineHeight = m_font.FontHeight;
            AdjustRenderArea();
            m_docView.Invalidate();
            // Forces a render even while unfocused, so a font change shows on the preview, then
            // restores the previous setting.
            bool allowRender = AllowRender;
            AllowRender = true;
            Render();
            AllowRender = allowRender;
        }

        public Boolean IsPointInArea(float _x, float _y)
        {
            return m_inputArea.Contains(new ipoint(_x, _y));
        }

        public void MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only a press over the box is forwarded to the base handler and claims keyboard
            // input.
            if (IsMouseOver)
            {
                base.MouseDown(_mousex, _mousey, _buttons);
                TextEditorManager.SetInputSource(this, m_docView);
            }
            bool oldFocus = HasFocus;
            // A press outside the box takes focus away; a press that leaves focus unchanged just
            // redraws.
            HasFocus = IsMouseOver;
            if (oldFocus != HasFocus)
            {
                FocusChangeEvent(HasFocus);
            }
            else
            {
                Render();
            }
        }

        public void MouseOver(float _mousex, float _mousey)
        {
            base.MouseOver(_mousex, _mousey);
            m_mousePos.x = (int) _mousex;
            m_mousePos.y = (int) _mousey;
            // The I-beam cursor is added on entering and removed on leaving; SetMouseCursor and
            // RemoveMouseCursor each check m_cursorId so neither acts twice.
            if (!IsPointInArea(_mousex, _mousey))
            {
                IsMouseOver = false;
                RemoveMouseCursor();
                Render();
            }
            else
            {
                IsMouseOver = true;
                SetMouseCursor();
                Render();
            }
        }

        public void Render()
        {
            if (m_renderTarget == null || m_docView == null || !AllowRender)
            {
                return;
            }
            var lineCount = LineCount;
            Scene.PushRenderTarget(m_renderTarget, true);
            if (ShowBoundary)
            {
                // The boundary box uses the input area's size and is drawn from the target's
                // origin.
                Scene.DrawBox(0, 0, m_inputArea.w, m_inputArea.h, Colour.DarkGray);
            }
            TextRenderer.DrawText(m_docView.GetRenderData(0, lineCount), LeftTopOriginPoint, m_settings.Options.TabSize, m_settings.StyleConfig, AllowCaret && CanRenderCaret());
            Scene.PopRenderTarget();
            // Pixels are read back from the render target so they can be blended into the preview
            // image held in Bitmap32 form.
            uint[] pixels = m_renderTarget.GetActualTexture().GetPixelsToArray();
            Bitmap32.UpdatePixels(pixels);
            m_editor.PreviewUpdateBegin(true);
            // Copies one pixel beyond the box's width and height, capped by the bitmap size; e.g.
            // a 50 x 20 area copies 51 x 21.
            var textImage = Bitmap32.CopyRegion(
                new irect(0, 0,
                    Math.Min(m_inputArea.w + 1, Bitmap32.Width),
                    Math.Min(m_inputArea.h + 1, Bitmap32.Height)));

            m_editor.PreviewImage.BlendBitmap(new ipoint(m_inputArea.x, m_inputArea.y),
                textImage, null, null);

            m_editor.PreviewUpdateEnd(TextRegion);
        }

        public void FocusChangeEvent(bool _focus)
        {
            m_caretTimer = 0;
            if (_focus)
            {
                AllowCaret = true;
                AllowRender = true;
                Render();
                TextEditorManager.SetInputSource(this, m_docView);
                WindowManager.OnProcess += ProcessEvent;
            }
            else
            {
                // Order matters here: with AllowCaret off and AllowRender still on, this Render
                // redraws the text without a caret before rendering is switched off.
                RemoveMouseCursor();
                IsMouseOver = false;
                AllowCaret = false;
                Render();
                AllowRender = false;
                TextEditorManager.SetInputSource(null, null);
                WindowManager.OnProcess -= ProcessEvent;
            }
        }

        public void ClearSelection()
        {
            m_docView.CancelSelection();
        }

        /// <summary>
        /// Renders with the previous area size and then resizes; the OnValueChanged handler added
        /// in the constructor renders again with the new size.
        /// </summary>
        private void TextBox_OnDocumentChanged(FendaRen.DocumentView _doc)
        {
            Render();
            AdjustRenderArea();
            if (OnValueChanged != null)
                OnValueChanged.Throw(Text);
        }

        private void AdjustRenderArea()
        {
            // Example: a widest line of 80 px and three lines of height 12 give an area of 84 x
            // 40.
            m_textWidth = 0;
            string[] textArray = Text.Split('\n');
            foreach (string t in textArray)
            {
                // Carriage returns are trimmed and each tab counts as four spaces when measuring.
                int w = (int) m_font.GetWidth(t.Trim('\r').Replace("\t", "    "));
                if (w > m_textWidth) { m_textWidth = w; }
            }
            m_inputArea.w = m_textWidth + ((int)LeftTopOriginPoint.x << 1); // Number of pixels of the longest line within text
            m_inputArea.h = LineCount * LineHeight + ((int)LeftTopOriginPoint.y << 1); // Total height of all lines
        }

        private void TextBox_OnCursorMoved(FendaRen.DocumentView _doc, FendaRen.CursorMovedArgs _args)
        {
            m_caretTimer = 0;
        }

        private void SetMouseCursor()
        {
            if (m_cursorId == -1)
            {
                m_cursorId = m_editor.EditorWindowManager.AddCursor("IBarBlack");
            }
        }

        public void RemoveMouseCursor()
        {
            if (m_cursorId != -1)
            {
                m_editor.EditorWindowManager.RemoveCursor(m_cursorId);
                m_cursorId = -1;
            }
        }

        private Boolean CanRenderCaret()
        {
            // The caret is visible only while focused and only during the first half of each blink
            // cycle.
            return HasFocus && m_caretTimer < BLINK_TIME_MS;
        }

        private void ProcessEvent(TimeSpan _deltatime)
        {
            if (!HasFocus)
            {
                return;
            }
            var previous = CanRenderCaret();
            // Wraps the timer into 0..1000 ms; a redraw happens only when caret visibility flips,
            // not every frame.
            m_caretTimer = (m_caretTimer + (float) _deltatime.TotalMilliseconds)%(2.0f*BLINK_TIME_MS);
            if (previous != CanRenderCaret())
            {
                // Flicker caret mark
                Render();
            }
            
        }

        // IInputGadget members

        public bool IsLengthyInputOperation
        {
            get { return true; }
        }

        public string ValueToString()
        {
            return Text;
        }

        public void ValueFromString(string _value)
        {
            Text = _value;
        }

        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }

        public int GetVisibleLineCount()
        {
            return LineCount;
        }

        public void ClipPosToCursorPos(int _gadgetX, int _gadgetY, out int _cursorX, out int _cursorLine)
        {
            _cursorX = m_mousePos.x - m_inputArea.x;
            _cursorLine = Math.Max(0, m_mousePos.y - m_inputArea.y) / LineHeight;
        }

        public void CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY)
        {
            // Returns the current pointer position regardless of the cursor position asked for.
            _gadgetX = WindowManager.MouseX;
            _gadgetY = WindowManager.MouseY;
        }
    }
}
