/*
 * Stands in for the IDE around the code editor: it answers the editor's client calls for text
 * metrics, key mapping and the clipboard, serves as its own document settings and options, and
 * turns strings and keys into input frames for CodeEditor.ProcessInput. Each opened document gets
 * a fresh TestCodeDef and a view that becomes active, so keys always go to the last-opened view.
 * Every character is CharWidth pixels wide, which keeps columns and pixel positions in a fixed
 * ratio.
 */
using System;
using System.Collections.Generic;
using Core.CoreOS.Input;
using FendaRen;
using FendaRen.Commands;
using FendaRen.Config;
using FendaRen.Input;
using FendaRen.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Tests.FendaRen
{
	/// <summary>
	/// The host side of the code editor for the tests: a fixed-width font, a small key map, its own
	/// clipboard text; and a code definition with a few keywords and functions.
	/// </summary>
	internal sealed class EditorHost : IEditorClient, IDocumentSettings, ICodeEditorOptions
	{
		public const int CharWidth = 8;

		public readonly CodeEditor Editor;
		/// <summary>
		/// Clipboard text kept in the host rather than on the system clipboard; null until
		/// something is copied.
		/// </summary>
		private string m_clipboard;

		public EditorHost()
		{
			// Options are set before the CodeEditor is built with this host, so they are in place
			// from its creation; options not set here keep their default false or zero.
			TabSize = 4;
			EnableColourCoding = true;
			EnableCodeCompletion = true;
			AllowColumnSelection = true;
			AllowBlockComment = true;
			UndoStackSize = 100;
			MaxLineCount = 100000;
			// the IDE sets up its macros before any document opens
			if (!MacroExpansion.IsReady())
				MacroExpansion.Initialise();
			Editor = new CodeEditor(this);
		}

		/// <summary>
		/// A code definition with only the words the tests look up: the two region markers and if
		/// as keywords, and draw_text with its argument list.
		/// </summary>
		public sealed class TestCodeDef : CodeDefinition
		{
			public TestCodeDef()
			{
				m_keywords.Add("#region");
				m_keywords.Add("#endregion");
				m_keywords.Add("if");
				m_functions.Add("draw_text", "x, y, string");
			}

			public override bool ManualRegionParse() => true;
		}

		/// <summary>A document on its own view, which becomes the editor's active view.</summary>
		public DocumentView Open(string _file, string _text)
		{
			// Each document gets its own TestCodeDef and this host as its settings, so all
			// documents share the host's options.
			Document doc = Editor.AddDocument(_file, null, null, _text, this, new TestCodeDef());
			DocumentView view = Editor.AddDocumentView(doc, null);
			Editor.ActiveView = view;
			return view;
		}

		public void Type(string _text)
		{
			// All characters go into one input frame in order, so a whole string is a single
			// ProcessInput call.
			var input = new InputState();
			foreach (char c in _text)
				input.KeyEvents.Add(new KeyPressEvent(c));
			Editor.ProcessInput(input);
		}

		public void Press(Key _key, KeyModifiers _mods = KeyModifiers.None)
		{
			var input = new InputState();
			// One key event carrying the given modifiers; the command it becomes comes from the
			// key map this host answers in GetKeymapCommand.
			input.KeyEvents.Add(new KeyPressEvent(_key, 0, _mods));
			Editor.ProcessInput(input);
		}

		// IEditorClient
		public LineDisplayMetrics CalculateLineDisplayMetrics(string _text, ColourSpan[] _cspans, Document _doc)
		{
			// One row per caret position from 0 to Length inclusive, holding i*CharWidth and
			// (i+1)*CharWidth, except the row past the last character, which holds i*CharWidth
			// twice; for "ab" the rows are 0,8 / 8,16 / 16,16.
			var widths = new int[_text.Length + 1, 2];
			for (int i = 0; i <= _text.Length; i++)
			{
				widths[i, 0] = i * CharWidth;
				widths[i, 1] = i < _text.Length ? (i + 1) * CharWidth : i * CharWidth;
			}
			return new LineDisplayMetrics(widths);
		}

		/// <summary>
		/// No resources: type lookups find nothing and the name list is empty.
		/// </summary>
		public Type FindResourceType(string _candidateName) => null;
		public IEnumerable<KeyValuePair<string, ResourceBase>> GetResourceNameList() => Array.Empty<KeyValuePair<string, ResourceBase>>();

		public eCommand GetKeymapCommand(KeyPressEvent _key)
		{
			// Either Control key counts, and either Shift adds ExtendSelection, which is ORed into
			// the command, so eCommand values combine as flags.
			bool ctrl = (_key.Modifiers & (KeyModifiers.LeftControl | KeyModifiers.RightControl)) != 0;
			eCommand select = (_key.Modifiers & (KeyModifiers.LeftShift | KeyModifiers.RightShift)) != 0 ? eCommand.ExtendSelection : 0;
			switch (_key.KeyCode)
			{
				case Key.BackSpace: return eCommand.DeleteBack;
				case Key.Delete: return eCommand.DeleteFwd;
				case Key.Enter: return eCommand.LineBreak;
				case Key.Home: return eCommand.Home | select;
				// A move combines a step size, one or a token, with a direction, plus
				// ExtendSelection under Shift: Ctrl+Shift+Right gives MoveToken | MoveRight |
				// ExtendSelection.
				case Key.Left: return (ctrl ? eCommand.MoveToken : eCommand.MoveOne) | eCommand.MoveLeft | select;
				case Key.Right: return (ctrl ? eCommand.MoveToken : eCommand.MoveOne) | eCommand.MoveRight | select;
				// Z and Y without Control fall to the default and map to Invalid, as does every
				// key not listed.
				case Key.Z when ctrl: return eCommand.Undo;
				case Key.Y when ctrl: return eCommand.Redo;
				default: return eCommand.Invalid;
			}
		}

		/// <summary>
		/// With TabSize 4 a tab is 32 pixels wide and a space 8.
		/// </summary>
		public int GetTabWidth(Document _doc) => TabSize * CharWidth;
		public int GetSpaceWidth(Document _doc) => CharWidth;
		public void SetSystemClipboardText(string _str) => m_clipboard = _str;
		public string GetSystemClipboardText() => m_clipboard;
		public bool IsLayoutRestoring => false;

		// IDocumentSettings
		public ICodeEditorOptions Options => this;
		public ITextStyleConfig StyleConfig => null;

		// ICodeEditorOptions
		public bool KeepTabs { get; set; }
		public int TabSize { get; set; }
		public bool ShowWhitespace { get; set; }
		public bool ShowLineNumbers { get; set; }
		public bool ShowTabLines { get; set; }
		public bool EnableColourCoding { get; set; }
		public int MaxLineCount { get; set; }
		public bool AutoIndent { get; set; }
		public bool BraceIndent { get; set; }
		public bool EnableCodeCompletion { get; set; }
		public bool EnableFunctionBracketsCompletion { get; set; }
		public bool EnableContextMenu { get; set; }
		public bool AllowColumnSelection { get; set; }
		public bool AllowBlockComment { get; set; }
		public bool AllowOverwriteMode { get; set; }
		public int UndoStackSize { get; set; }
		public bool HighlightMatches { get; set; }
		public bool HighlightSymbolPairs { get; set; }
		public bool ShowObsoletes { get; set; }
	}
}
