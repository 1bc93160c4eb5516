/*
 * Edits text in a document view from the shared code editor and draws it onto the editor's preview
 * image. Each Render draws the document into an off-screen render target and copies its pixels
 * into Bitmap32. It then blends the part covering the text into the preview image between
 * PreviewUpdateBegin and PreviewUpdateEnd. Document changes re-render and recompute the input
 * area's size, and UpdateFont rebuilds the font and forces a render. Gaining focus registers a
 * per-frame handler that advances the caret blink timer, and losing focus or Destroy removes it
 * along with the mouse cursor and input source.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.TextEditor;
using FendaRen;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Gadgets
{
	class TextInputBox : GUIBase, IInputGadget, IDocumentViewer
	{
		readonly IImageEditor m_editor;
		readonly DocumentView m_docView;
		readonly TextBoxEditorSettings m_settings;
		readonly TextBoxStyleConfig m_styleConfig;
		TextureRef m_renderTarget;
		readonly irect m_inputArea;
		readonly ipoint m_mousePos = new ipoint();

		/// <summary>
		/// Milliseconds into the blink cycle, kept in [0, 1000) by ProcessEvent.
		/// </summary>
		float m_caretTimer;

		FontTTF m_font;
		Colour m_colour;
		int m_textWidth;
		/// <summary>
		/// -1 means no I-bar cursor is currently added to the editor's window manager.
		/// </summary>
		int m_cursorId = -1;

		const float BLINK_TIME_MS = 500.0f;

		SystemWeakEventRegistration<ProcessEvent> m_registration_ProcessEvent;

		/// <summary>
		/// Text is drawn 2 pixels in from the target's corner, and AdjustRenderArea adds this
		/// padding on both sides.
		/// </summary>
		public static readonly point LeftTopOriginPoint = new point(2, 2);

		/// <summary>
		/// The region spans the whole bitmap from the input area's corner, not just the measured
		/// text.
		/// </summary>
		public irect TextRegion => new irect(m_inputArea.x, m_inputArea.y, Bitmap32.Width, Bitmap32.Height);

		public float FontSize { get; set; }
		public string FontName { get; set; }
		public string FontStyleName { get; set; }
		public Bitmap32 Bitmap32 { get; private set; }

		public Colour Colour
		{
			get => m_colour;
			set
			{
				m_colour = value;

				if (m_styleConfig != null)
				{
					m_styleConfig.TextColour = value;
					UpdateFont();
				}
			}
		}

		public int LineHeight => m_font.FontForCurrentDPI().FontHeight;
		public bool IsMouseOver { get; private set; }
		public bool HasFocus { get; private set; }
		public bool AllowCaret { get; set; }
		public bool ShowBoundary { get; set; }
		public bool AA { get; set; }
		/// <summary>
		/// Empty text still counts as one line.
		/// </summary>
		public int LineCount => Text.Split('\n').Length;

		public string Text
		{
			get => m_docView.GetDocument().GetText();
			set
			{
				// Skipping unchanged text avoids a document change event and the re-render it
				// triggers.
				if (!Text.Equals(value))
					m_docView.GetDocument().SetText(value);
			}
		}

		public TextInputBox(IImageEditor _editor, int _x, int _y)
		{
			m_editor = _editor;
			FontName = IDE.DefaultFont;
			FontStyleName = null;
			FontSize = 10;
			ShowBoundary = AA = AllowCaret = true;
			// m_styleConfig is still null here, so the setter only stores the colour and skips
			// UpdateFont.
			Colour = Colour.Black;
			IsMouseOver = HasFocus = true;

			m_styleConfig = new TextBoxStyleConfig();
			m_styleConfig.SetFont(FontName, FontSize, eFontStyleFlags.None, FontStyleName);
			m_styleConfig.TextColour = Colour;
			m_settings = new MultiLineTextBoxEditorSettings(m_styleConfig);

			CodeEditor codeEditor = TextEditorManager.TheCodeEditor;
			m_docView = codeEditor.CreateDocumentAndView(string.Empty, m_settings, this);
			m_docView.OnCursorMoved.DoEveryTime(TextBox_OnCursorMoved);
			m_docView.GetDocument().OnDocumentChanged.DoEveryTime(TextBox_OnDocumentChanged);

			HandleMouseEvents = false;

			OnValueChanged.DoEveryTime(_ => Render());
			// Render returns early at this point because m_renderTarget is still null. The handler
			// registration still happens, and UpdateFont at the end performs the first real
			// render.
			FocusChangeEvent(true);

			m_inputArea = new irect(_x, _y, 0, 0);
			// The target reaches from (_x, _y) to the preview's far corner. For example, an
			// 800x600 preview with _x=100 and _y=50 gives 700x550, and text beyond that is not
			// drawn.
			m_renderTarget = TextureManager.CreateRenderTarget(new ImageRef(m_editor.PreviewImage.Width - _x, m_editor.PreviewImage.Height - _y), global::Core.CoreOS.Graphics.RendererTextureFlags.Linear);
			Bitmap32 = new Bitmap32(m_renderTarget.width, m_renderTarget.height);

			UpdateFont();
		}

		public override void Destroy()
		{
			TextureRef.DisposeTexture(ref m_renderTarget);
			// Remove me as an event handler
			m_registration_ProcessEvent?.Remove();
			m_docView.OnCursorMoved.Remove(TextBox_OnCursorMoved);
			m_docView.GetDocument().OnDocumentChanged.Remove(TextBox_OnDocumentChanged);
			RemoveMouseCursor();
			// The shared input source is cleared only when this gadget still holds it.
			if (TextEditorManager.GetInputSource() == this)
			{
				TextEditorManager.SetInputSource(null, null);
			}

			base.Destroy();
		}

		public void UpdateFont()
		{
			eFontStyleFlags StyleFlags = eFontStyleFlags.None;

			if (FontStyleName != null)
			{
				// Style flags come from case-insensitive substrings, so "Bold Italic" sets both
				// flags.
				if (FontStyleName.ToLower().Contains("bold")) StyleFlags |= eFontStyleFlags.Bold;
				if (FontStyleName.ToLower().Contains("italic")) StyleFlags |= eFontStyleFlags.Italic;
			}

			m_font = FontManager.GetFont(FontName, FontSize, StyleFlags, AA ? eRenderMode.Normal : eRenderMode.Mono, FontStyleName);
			m_styleConfig.SetFont(FontName, FontSize, AA, StyleFlags, FontStyleName);

			// Adjust the render area
			AdjustRenderArea();

			m_docView.Invalidate();

			// Force a render to keep the texsize and canvas in sync
			bool bOldRender = AllowRender;
			// AllowRender is forced on so an unfocused box still redraws with the new font, then
			// the previous value is restored.
			AllowRender = true;
			Render();
			AllowRender = bOldRender;
		}

		public bool IsPointInArea(float _x, float _y)
		{
			return m_inputArea.Contains(new ipoint(_x, _y));
		}

		public void MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if(IsMouseOver)
			{
				base.MouseDown(_mousex, _mousey, _buttons);
				TextEditorManager.SetInputSource(this, m_docView);
			}

			bool hasFocus = HasFocus;

			// Focus follows IsMouseOver as maintained by MouseOver, so a click outside the area
			// drops focus through FocusChangeEvent(false).
			HasFocus = IsMouseOver;
			if (hasFocus != HasFocus)
				FocusChangeEvent(HasFocus);
			else
				Render ();
		}

		public void MouseOver(float _mousex, float _mousey)
		{
			base.MouseOver(_mousex, _mousey, IDE.WindowManager.MouseButtons);

			m_mousePos.x = (int)_mousex;
			m_mousePos.y = (int)_mousey;

			if (!IsPointInArea(_mousex, _mousey))
			{
				IsMouseOver = false;
				RemoveMouseCursor();
				Render();
				return;
			}

			IsMouseOver = true;
			SetMouseCursor();
			Render();
		}

		public void Render()
		{
			// Don't render if no content or not allowed to
			if (m_renderTarget == null || m_docView == null || !AllowRender)
				return;

			int renderlineCount = LineCount;

			Scene.PushRenderTarget(m_renderTarget, true);

			if (ShowBoundary)
				Scene.DrawBox(0.0f, 0.0f, m_inputArea.w, m_inputArea.h, Colour.DarkGray);

			TextRenderer.DrawText(m_docView.GetRenderData(0, renderlineCount), LeftTopOriginPoint, m_settings.Options.TabSize, m_settings.StyleConfig, AllowCaret && CanRenderCaret());

			Scene.PopRenderTarget();

			uint[] pixels = m_renderTarget.GetActualTexture().GetPixelsToArray();
			Bitmap32.UpdatePixels(pixels);

			m_editor.PreviewUpdateBegin(true);
			
			// One extra pixel is taken in each direction, clamped to the bitmap. For example, an
			// area 60 wide in a 700-wide bitmap copies 61 columns.
			Bitmap32 copiedImg = Bitmap32.CopyRegion(new irect(0, 0, Math.Min(m_inputArea.w + 1, Bitmap32.Width), Math.Min(m_inputArea.h + 1, Bitmap32.Height)));
			m_editor.PreviewImage.BlendBitmap(new ipoint(m_inputArea.x, m_inputArea.y), copiedImg);
			
			m_editor.PreviewUpdateEnd(TextRegion);
		}

		public void FocusChangeEvent(bool _focus)
		{
			m_caretTimer = 0;
			if(_focus)
			{
				AllowCaret = true;
				AllowRender = true;
				Render();
				TextEditorManager.SetInputSource(this, m_docView);

				// Start processing events
				m_registration_ProcessEvent = WindowManager.OnProcess.DoEveryTime(ProcessEvent);
			}
			else
			{
				RemoveMouseCursor();
				IsMouseOver = false;
				AllowCaret = false;
				// This draws once more while rendering is still allowed, so the preview keeps the
				// text without a caret before rendering is switched off.
				Render();
				AllowRender = false;
				TextEditorManager.SetInputSource(null, null);

				m_registration_ProcessEvent?.Remove();
			}
		}

		public void ClearSelection()
		{
			m_docView.CancelSelection();
		}

		void TextBox_OnDocumentChanged(DocumentView _doc)
		{
			Render();

			AdjustRenderArea();

			if (OnValueChanged.HasListeners)
				OnValueChanged.Throw(Text);
		}

		void AdjustRenderArea()
		{
			m_textWidth = 0;

			FontTTFforDPI font = m_font.FontForCurrentDPI();
			foreach (string line in Text.Split('\n'))
			{
				// Carriage returns are stripped and tabs count as four spaces when measuring.
				string formattedString = line.Trim('\r').Replace("\t", "    ");
				int lineWidth = (int)font.GetWidth(formattedString);

				if (lineWidth > m_textWidth)
					m_textWidth = lineWidth;
			}

			// For example, a widest line of 80 px gives w = 84, and 3 lines at height 14 give h =
			// 3*14 + 4 = 46.
			m_inputArea.w = m_textWidth + (int)LeftTopOriginPoint.x * 2;
			m_inputArea.h = LineCount * LineHeight + (int)LeftTopOriginPoint.y * 2;
		}

		void TextBox_OnCursorMoved(DocumentView _doc, CursorMovedArgs _args)
		{
			// Restart the caret blink
			m_caretTimer = 0.0f;
		}

		void SetMouseCursor()
		{
			if (m_cursorId == -1)
				m_cursorId = m_editor.EditorWindowManager.AddCursor("IBarBlack");
		}

		public void RemoveMouseCursor()
		{
			if (m_cursorId != -1)
			{
				m_editor.EditorWindowManager.RemoveCursor(m_cursorId);
				m_cursorId = -1;
			}
		}

		// Returns whether the caret is currently visible, based on its phase contained within the blink cycle.
		bool CanRenderCaret()
		{
			return HasFocus && m_caretTimer < BLINK_TIME_MS;
		}

		void ProcessEvent(TimeSpan _deltatime)
		{
			if (!HasFocus)
				return;

			bool wasRenderable = CanRenderCaret();

			// The timer wraps every 1000 ms, with the caret shown during the first 500. A redraw
			// happens only when visibility flips, for example 480 + 40 = 520 hides it.
			m_caretTimer = (m_caretTimer + (float)_deltatime.TotalMilliseconds) % (BLINK_TIME_MS * 2);

			if (wasRenderable != CanRenderCaret()) 
				Render();
		}

		// IInputGadget
		public bool IsLengthyInputOperation => true;
		public bool BlockShiftShortcuts => true;
		public string ValueToString() => Text;
		public void ValueFromString(string _value) => Text = _value;

		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
		public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

		// IDocumentViewer
		public int GetVisibleLineCount()
		{
			return LineCount;
		}

		public void ClipPosToCursorPos(int _gadgetX, int _gadgetY, out int _cursorX, out int _cursorLine, point lineTopBot = null)
		{
			_cursorX = m_mousePos.x - m_inputArea.x;
			_cursorLine = Math.Max(0, m_mousePos.y - m_inputArea.y) / LineHeight;
		}

		public void CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY)
		{
			// The current mouse position is returned whatever cursor position is passed in.
			_gadgetX = WindowManager.MouseX;
			_gadgetY = WindowManager.MouseY;
		}
	}
}
