/*
 * Holds the text of one edited source file in a line-based text buffer and keeps per-line derived
 * data in step with edits: colour spans, cached display metrics, fold regions, breakpoints and the
 * widest line seen. Edits come in through Insert, Delete, ReplaceLines, ReplaceText, AppendText or
 * SetText. Afterwards RecolourChangedLines asks the buffer which lines changed, recolours from
 * there until the colour state settles, and passes the change on to breakpoints and fold data.
 * Views register and unregister themselves, and change, modified, rename, refresh and close
 * notices go out through weak events. Display helpers convert between character columns and pixel
 * x positions using metrics that the editor client computes lazily and caches in each line's
 * LineData; Invalidate discards that cache.
 */
using System;
using System.Collections.Generic;
using FendaRen.Text;
using FendaRen.Text.TextBuffer;
using FendaRen.Commands;
using FendaRen.Preferences;
using FendaRen.CodeFolding;
using FendaRen.Config;
using FendaRen.Config.Languages;
using System.Linq;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using System.Text;

namespace FendaRen
{

/// <summary>
/// A document corresponds to a source file. It has one or more views.
/// The document contains all of the storage for the text data, and manages
/// all of the parsing functions for highlighting.
/// </summary>
public class Document
{
	public string SourceFile
	{
		get { return m_sourceFile; }
		// The value is passed through MacroExpansion.Collapse with the project-dir macro before it
		// is stored or compared. The stored name and the names handed to rename listeners are
		// therefore in that collapsed form.
		internal set { 
            string newName = SolbeTec.Core.Utils.MacroExpansion.Collapse("${project_dir}", value);
            if (newName != m_sourceFile)
            {
                string oldName = m_sourceFile;
                m_sourceFile = newName;
                // On the first assignment, made by the constructor, oldName is null. That lets a
                // document get its initial name without raising a rename event.
                if (oldName != null)
                {
                    if (OnDocumentFileRenamed.HasListeners)
                        OnDocumentFileRenamed.Throw(this, oldName, m_sourceFile);
                }
                
            }
        }
    }

    public ResourceBase Resource { get; internal set; }
    public ResourceBase Subresource { get; internal set; }

    public ResourceBase LookupId
    {
        // Prefers the sub-resource when one is set and falls back to the owning resource
        // otherwise.
        get { return Subresource ?? Resource; }
    }

    public bool AllowSyntaxCheck
    {
        get { return m_allowSyntaxCheck; }
        set { m_allowSyntaxCheck = value; }
    }

    // Flag for recolouring after parsing (either the first time the document is parsed,
    // or after a recache)
    internal bool RecolourOnParse { get; set; }

    // if true, will not report syntax errors at all (not yypp, not gml) - e.g. for the current search results window
    public bool DisableSyntaxError { get; internal set; }

    /// <summary>
    /// Gets a read-only list of the views on this data file
    /// </summary>
    /// <value>The views.</value>
    public IReadOnlyList<DocumentView> Views { get { return m_views; } }

    public CodeDefinition CodeDef { get; set; }

    public IDocumentSettings Settings { get { return m_settings; } internal set { m_settings = value; } }
    /// <summary>
    /// Reads through m_settings on every call. Replacing Settings therefore changes the result of
    /// all the Allow* properties and of OverwriteMode.
    /// </summary>
    public ICodeEditorOptions Options { get { return m_settings.Options; } }

    /// <summary>
    /// The code completion provider is responsible for accessing resources that allow completion of script names and
    /// built-in function names
    /// </summary>
    /// <value>The completion provider.</value>
    public ICodeCompletionProvider CodeCompProvider { get; set; }

    /// <summary>
    /// Gets or sets whether this document should use the simple intellisense system.
    /// (list of identifiers in the document)
    /// </summary>
    /// <value><c>true</c> if simple intellisense; otherwise, <c>false</c>.</value>
    public bool UseSimpleIntellisense { get; set; }

    /// <summary>
    /// Both conditions are needed: the editor must be in overwrite state and the options must
    /// permit overwrite mode.
    /// </summary>
    public bool OverwriteMode { get { return m_codeEditor.OverwriteMode && Options.AllowOverwriteMode; } }

    public bool Modified
    {
        get { return m_bModified; }
        set
        {
            // The setter acts only on a real change, and then fires the modified-state event.
            // SetModified can be called on its own to change the flag without notifying listeners.
            if (value != m_bModified)
            {
                SetModified(value);
                ThrowModifiedChange();
            }
        }
    }

    public void SetModified(bool _modified)
    {
        m_bModified = _modified;
        // Clearing the flag also makes the buffer record its current state as the original one.
        // The buffer's own Modified value, which PostOpRefresh copies back here after edit
        // commands, is then measured against this point.
        if (!m_bModified)
            m_textBuffer.MarkCurrentStateAsOriginal();
    }

    public void ThrowModifiedChange()
    {
        if (OnDocumentModifiedStateChanged.HasListeners)
            OnDocumentModifiedStateChanged.Throw(this, m_bModified);
    }

    public bool Persistent
    {
        get;set;
    }

	internal IEditorClient Client
	{
		get { return m_client; }
	}

    /// <summary>
    /// Gets the will maximum width.
    /// NOTE: This isn't recalculated unless the text is updated, so may not be accurate if
    /// the document has been deleting in certain ways or colour coding settings changed
    /// </summary>
    /// <value>The will width.</value>
    public float MaxRenderWidth
    {
        get { return m_longestLineWidth; }
    }

    internal FoldData FoldData
    {
        get { return m_foldData; }
    }

    internal void ClearLongestLine()
    {
        m_longestLineWidth = 0.0f;
        m_longestLine = null;
    }
    /// <summary>
    /// Tracks the widest line for MaxRenderWidth. Suppose the stored line was recorded at 300 and
    /// its cached metrics now say 200, and a candidate of width 250 arrives. The stored width is
    /// first refreshed to 200, then 250 &gt; 200, so the candidate becomes the longest line. Lines
    /// are compared by reference.
    /// </summary>
    internal void SetLongestVisibleLine(ITextSnapshotLine _lineRef, int _lineWidth)
    {
        if (_lineRef == null)
            return;

        if (m_longestLine == null)
        {
            m_longestLine = _lineRef;
            m_longestLineWidth = _lineWidth;
            return;
        }
        if (_lineRef == m_longestLine)
        {
            m_longestLineWidth = _lineWidth;
            return;
        }

        // first get the width of the currently stored longest line and see if there's been a size change
        LineData currLineData = m_longestLine.UserData as LineData;
        // Refreshes the stored line's width from its current metrics before comparing. This
        // matters when that line has shrunk since it was recorded.
        if (currLineData != null && currLineData.displayMetrics != null)
        {
            m_longestLineWidth = currLineData.displayMetrics.GetLineWidth();
        }
        if (_lineWidth > m_longestLineWidth)
        {
            m_longestLineWidth = _lineWidth;
            m_longestLine = _lineRef;
        }
    }

	/// <summary>
	/// Gets or sets a delegate that will validate text before it is inserted
	/// </summary>
	/// <value>The text validator.</value>
	public TextValidationDel TextValidator { get; set; }

	public bool AllowColourCoding
	{
		// Plain-text definitions never get colour coding, whatever the option says.
		get { return !(CodeDef is PlainTextDef) && m_settings.Options.EnableColourCoding; }
	}

	public bool AllowCodeCompletion
	{
        // Plain text may still offer completion, but only when a completion provider has been
        // supplied.
        get { return ((!(CodeDef is PlainTextDef) || CodeCompProvider != null) && m_settings.Options.EnableCodeCompletion); }
	}

	public bool AllowFunctionBracketsCompletion
	{
        get { return !(CodeDef is PlainTextDef) && m_settings.Options.EnableFunctionBracketsCompletion; }
	}

	public bool AllowCodeFolding
	{
        // Unlike the other Allow* properties this does not consult the options. It requires
        // CodeDef to be non-null.
        get { return CodeDef.AllowCodeFolding(); }
	}

	public bool HasCodeFoldingRegions()
	{
		return (m_foldData != null && m_foldData.FoldRegions.Count > 0);
	}

    private List<DocumentView> m_views = new List<DocumentView>();
    private string m_sourceFile;
	private ITextBuffer m_textBuffer;
	private IEditorClient m_client;
    private CodeEditor m_codeEditor;
    private IDocumentSettings m_settings;
    /// <summary>
    /// Holds the AllowColourCoding value used by the last full recolour. Invalidate compares
    /// against it to detect that colour coding was switched on or off.
    /// </summary>
    private bool m_bColourCodingEnabled;
    /// <summary>
    /// Created lazily by SetBreakpoints or AddBreakpoint. Every use checks for null.
    /// </summary>
    private TrackedLines m_breakpoints;
    private bool m_bModified;
    private bool m_allowSyntaxCheck = true;

    private float m_longestLineWidth;
    /// <summary>
    /// Refers to a line object of the current buffer. It is cleared when that line is deleted or
    /// the whole buffer is replaced, so no stale line is measured.
    /// </summary>
    private ITextSnapshotLine m_longestLine;

    private FoldData m_foldData;

    public delegate void DocumentChangedEvent(DocumentView _doc);
    public delegate void DocumentCloseEvent(Document _doc);
    public delegate void DocumentModifiedState(Document _doc, bool _bModified);
    public delegate void DocumentRenameEvent(Document _doc, string _oldFilename, string _newFilename);


    /// <summary>
    /// Weak event holders. Throw calls are guarded by HasListeners throughout.
    /// </summary>
    public WeakEventStruct<DocumentChangedEvent> OnDocumentChanged = new WeakEventStruct<DocumentChangedEvent>();
    public WeakEventStruct<DocumentModifiedState> OnDocumentModifiedStateChanged = new WeakEventStruct<DocumentModifiedState>();
    public WeakEventStruct<DocumentCloseEvent> OnDocumentClosed = new WeakEventStruct<DocumentCloseEvent>();
    public WeakEventStruct<Action> OnDocumentRefresh = new WeakEventStruct<Action>();
    public WeakEventStruct<DocumentRenameEvent> OnDocumentFileRenamed = new WeakEventStruct<DocumentRenameEvent>();    

    public delegate void OnCodeCompleteFinalised();
    /// <summary>
    /// Plain delegate, unlike the weak events above. Destroy sets it to null.
    /// </summary>
    public OnCodeCompleteFinalised OnCodeCompFinalised;

    public Document(string _fileName, string _data, IEditorClient _client, CodeEditor _editor, IDocumentSettings _settings, CodeDefinition _codeDef = null)
    {
        m_client = _client;
        m_codeEditor = _editor;
        m_settings = _settings;
        
        SourceFile = _fileName;

        // When no definition is passed in, the language is chosen by the editor configuration from
        // the file name.
        CodeDef = _codeDef ?? CodeEditor.Config.GetCodeLanguageDef(_fileName);

        m_bColourCodingEnabled = AllowColourCoding;
        // m_bModified starts false, so the setter does nothing here. That keeps SetModified from
        // touching m_textBuffer, which is only created on the next line.
        Modified = false;

        // Options is read from m_settings, so settings must be assigned before this point. A null
        // _data gives an empty buffer.
        m_textBuffer = new global::FendaRen.Text.TextBuffer.TextBuffer(_data ?? "", Options.UndoStackSize);
        ColourCodeAll();
        m_textBuffer.OnLinesDeleted.DoEveryTime(TextBuffer_OnLinesDeleted);

        // Records whether the code definition already has this file parsed. OnDocumentParsed uses
        // it to do a one-time full recolour on the first parse result.
        m_bParsed = CodeDef.IsParsed(m_sourceFile);
        m_foldData = new FoldData(this);

        // Fold regions come from one of two sources: a text scan done here, or regions the code
        // definition already holds for the script.
        if (AllowCodeFolding)
        {
            // register custom parse
            if (CodeDef.ManualRegionParse())
            {
                ParseRegions();                
            }
            else
            {
                // The parse ids are required by the call signature but are not used here.
                int loadParseId, saveParseId;
                List<CodeDefinition.RegionDef> res = CodeDef.GetRegionsForScript(m_sourceFile, out loadParseId, out saveParseId);

                if (res != null)
                    m_foldData.Update(res);                        
            }
        }        
    }

    public void ParseRegions()
    {
        // Scans the buffer text for regions. A null result leaves the existing fold data
        // unchanged.
        List<CodeDefinition.RegionDef> res = FoldParser.CalculateFoldRegions(TextBuffer);
        if (res != null)
            m_foldData.Update(res);
    }

    bool m_bParsed;

    /// <summary>
    /// Handles two kinds of parse notice. With _refsBuilt, fold regions are taken from the code
    /// definition. Without it, the document does a full recolour, but only on the first parse or
    /// when RecolourOnParse is set. RecolourOnParse is not cleared here, so while it stays true
    /// every such notice recolours all lines.
    /// </summary>
    internal void OnDocumentParsed(bool _refsBuilt = false)
    {
        int loadParseId, saveParseId;
        List<CodeDefinition.RegionDef> res = CodeDef.GetRegionsForScript(m_sourceFile, out loadParseId, out saveParseId);
        if (res != null && _refsBuilt)
        {
            // Captured before Update runs, so views apply their stored fold state exactly on the
            // first region set.
            bool firstUpdate = !m_foldData.Ready;
            // After the first update, regions are accepted only when the save and load parse ids
            // match, so results from a parse that is out of step with the text are skipped.
            if (firstUpdate || saveParseId == loadParseId) // ignore updates while editing, JIC
                m_foldData.Update(res);

            if (firstUpdate && m_views.Count > 0)
            {
                foreach (DocumentView dv in m_views)
                {
                    dv.ApplyStoredFoldState();
                }
            }
        }

        if (!_refsBuilt)
        {
            if (!m_bParsed || RecolourOnParse)
            {
                m_bParsed = true;
                ColourCodeAll();
                if (OnDocumentRefresh.HasListeners)
                    OnDocumentRefresh.Throw();
            }
        }
    }

    /// <summary>
    /// Detaches listeners and views. Afterwards m_views is null, so RegisterViewer and
    /// GetRegisteredViewCount must not be called, and Views returns null.
    /// </summary>
    public void Destroy()
    {
        OnDocumentChanged.ClearListeners();
        OnDocumentClosed.ClearListeners();
        OnDocumentRefresh.ClearListeners();
        OnCodeCompFinalised = null;
        m_views = null;

        // Unhooks this document from its buffer, so the buffer no longer calls back into it.
        m_textBuffer.OnLinesDeleted.ClearListeners();
    }

    // Throw an event if the caller wants to respond
    public void OnCodeCompFinalisedEvent()
    {
        OnCodeCompFinalised?.Invoke();
    }

    internal void RegisterViewer(DocumentView _view)
    {
        m_views.Add(_view);
    }

	/// <summary>
	/// Unregisters the viewer. Returns true if no views are left for this Document
	/// </summary>
	/// <returns><c>true</c>, if viewer was unregistered, <c>false</c> otherwise.</returns>
	/// <param name="_view">View.</param>
    internal bool UnregisterViewer(DocumentView _view)
    {
        m_views.Remove(_view);
        return m_views.Count == 0;
    }

    internal int GetRegisteredViewCount()
    {
        return m_views.Count;
    }

    /// <summary>
    /// Keeps line-tracking data consistent when the buffer removes whole lines. Breakpoints and
    /// fold regions receive the deleted line objects.
    /// </summary>
    private void TextBuffer_OnLinesDeleted(LinesDeletedArgs e)
    {
        if (m_breakpoints != null)
            m_breakpoints.LinesDeleted(e.LinesDeleted);

        if (m_longestLine != null && e.LinesDeleted.Contains(m_longestLine))
            m_longestLine = null; // likely to be recalculated next

        if (m_foldData != null)
            m_foldData.LinesDeleted(e.LinesDeleted);
    }

	/// <summary>
	/// Indicates that cached display metrics are invalid (e.g. after a change of preferences).
	/// An asynchronous recalculation is triggered
	/// </summary>
	public void Invalidate()
	{
        // If colour coding was toggled, a full recolour replaces each line's LineData with a new
        // object, and the old cached metrics go with it. Otherwise colours stay as they are and
        // only the metrics are cleared.
        if (m_bColourCodingEnabled != AllowColourCoding)
        {
            ColourCodeAll();
            m_bColourCodingEnabled = AllowColourCoding;
        }
        else
        {
            foreach (ITextSnapshotLine line in m_textBuffer.CurrentSnapshot.Lines)
            {
                LineData lineData = line.UserData as LineData;
                if (lineData != null)
                    lineData.displayMetrics = null; // recalculate when required
            }
        }
	}

    public void PreferencesChanged()
    {
        Invalidate();
    }

	public ITextBuffer TextBuffer
	{
		get { return m_textBuffer; }
	}

    public string GetText()
    {
        return m_textBuffer.CurrentSnapshot.GetText();
    }

	// Iterates a pos forwards/backwards
	public class TextSnapshotIterator
	{
		private ITextSnapshot m_snapshot;
		private TextPos m_tp;

		/// <summary>
		/// Converts the line and column to a flat offset, counting Environment.NewLine's length
		/// after each earlier line. Example: lines "ab" and "cde" with position (1,2) give 0 + 2 +
		/// 2 + 2 = 6 when the newline is "\r\n", and 5 when it is "\n". A line past the end gives
		/// -1.
		/// </summary>
		public int ToIndex()
		{
			var tp = m_tp;
			var currline = 0;
			var pos = 0;
			foreach (var line in m_snapshot.Lines)
			{
				if (currline == tp.Line)
				{
					return pos + tp.Column;
				}

				pos += line.Length + Environment.NewLine.Count();
				currline++;
			}

			return -1;
		}

        public TextPos GetTextPos()
        {
            return m_tp;
        }

		public TextSnapshotIterator(ITextSnapshot snapshot, TextPos tp)
		{
            m_tp = tp;
            m_snapshot = snapshot;
		}

		public char QueryPrev(out TextPos tp)
		{
            TextPos prev = m_tp;
            prev.Column--;

			while (prev.Column < 0 && prev.Line > 0)
			{
				prev.Line--;
                prev.Column = m_snapshot.GetLine(prev.Line).Length - 1;
			}
			tp = prev;

            if (prev.Column < 0 || prev.Line < 0)
            {
                return '\0';
            }
            else
            {
                var line = m_snapshot.GetLine(prev.Line);
                return line.GetText()[Math.Min(prev.Column, line.Length - 1)];
            }
		}

        public char GetPrev(out TextPos tp)
        {
            // m_tp is the out target, so the position is updated even when '\0' comes back. At the
            // start it can hold a negative column.
            var result = QueryPrev(out m_tp);
            tp = m_tp;
            return result;
        }

		/// <summary>
		/// Moves one column right, rolling over to column 0 of following lines until one has a
		/// character there, which skips empty lines. Example: from (0,1) in "ab", "", "c", it goes
		/// (0,2), then (1,0), then (2,0), and returns 'c'. Past the last line it returns '\0' with
		/// Line equal to LineCount.
		/// </summary>
		public char QueryNext(out TextPos tp)
		{
            TextPos next = m_tp;
            next.Column++;
			while (next.Line < m_snapshot.LineCount && next.Column >= m_snapshot.GetLine(next.Line).Length)
			{
                next.Line++;
                next.Column = 0;
			}
			tp = next;
			
            if (next.Line >= m_snapshot.LineCount || next.Line < 0)
            {
                return '\0';
            }
            else
            {
                return m_snapshot.GetLine(next.Line).GetText()[next.Column];
            }
		}

        public char GetNext(out TextPos tp)
        {
            var result = QueryNext(out m_tp);
            tp = m_tp;
            return result;
        }


	}

	public TextSnapshotIterator GetIterator(TextPos _tp)
	{
        // The iterator is bound to the snapshot that is current now, so later edits are not seen
        // through it.
        return new TextSnapshotIterator(m_textBuffer.CurrentSnapshot, _tp);
	}

	/// <summary>
	/// Replaces the buffer entirely instead of editing it, so the new buffer starts with its own
	/// undo stack and the deleted-lines handler must be hooked again.
	/// </summary>
	public void SetText(string _newText)
	{
		if (_newText == null)
			_newText = string.Empty;

		this.m_textBuffer = new global::FendaRen.Text.TextBuffer.TextBuffer(_newText, Options.UndoStackSize);
        m_textBuffer.OnLinesDeleted.DoEveryTime(TextBuffer_OnLinesDeleted);

        // Any stored longest line belongs to the old buffer, so it is reset.
        ClearLongestLine();

		ColourCodeAll();

        if (m_breakpoints != null)
            m_breakpoints.DocumentTextReplaced();

        // Fold regions are reset with a null region list.
        m_foldData.Update(null); // parse again

        if (OnDocumentChanged.HasListeners)
        {
            // notify all views in case something needs to react (e.g. update cursor position)
            foreach (var view in Views)
                OnDocumentChanged.Throw(view);
        }
	}

    /// <summary>
    /// Splits the text into lines with LineParser. The first piece is appended to the current last
    /// line, and the rest become new lines after it. Example: the document "a\nb" with "c\nd\n"
    /// appended gives pieces "c", "d", "" and the lines "a", "bc", "d", "". Only the first piece
    /// passes through Insert and TextValidator; the others go straight to the buffer.
    /// </summary>
    public void AppendText(string _newText)
    {
        var lineSpans = LineParser.GetLineSpans(_newText);
        var newLines = new List<string>(lineSpans.Count);
        for (var i = 0; i < lineSpans.Count; i++)
        {
            var span = lineSpans[i];
            var text = span.Length > 0 ? _newText.Substring(span.Start, span.Length) : "";
            newLines.Add(text);

            // If the last line ends with a new line, we need to add one more
            if (i == lineSpans.Count - 1 && span.LineFeedLength > 0)
            {
                newLines.Add("");
            }
        }

        if (newLines.Count > 0)
        {
            var lastLine = GetLineCount();
            var lastPos = GetLineLength(lastLine - 1);

            // Math.Max keeps the row at 0 for a buffer reporting no lines. GetLineLength already
            // returns 0 for the -1 row.
            Insert(Math.Max(0, lastLine - 1), lastPos, newLines[0]);
            if (newLines.Count > 1)
            {
                newLines.RemoveAt(0);
                m_textBuffer.InsertLines(lastLine, newLines);
            }

            RecolourChangedLines();

            if (OnDocumentChanged.HasListeners)
            {
                // notify all views in case something needs to react (e.g. update cursor position)
                DocumentView view = null;
                // A null view is passed to the listeners, meaning the change does not come from a
                // particular view.
                OnDocumentChanged.Throw(view);
            }
        }
    }

	public string GetTextForLine(int _line)
	{
		var result = string.Empty;
		// Out-of-range lines yield an empty string rather than an exception.
		if (_line < GetLineCount() && _line > -1)
		{
			result = this.m_textBuffer.CurrentSnapshot.GetLine(_line).GetText();
		}
		return result;
	}

    /// <summary>
    /// Gets the text for line, replacing the characters with obscured chars when one of the views has secret mode enabled
    /// </summary>
    /// <param name="_line">Line.</param>
    private string GetTextForLineWithObscurity(int _line)
    {
        // When any view is in secret mode, the first such view's mask character is repeated for
        // the line's length. The display helpers measure this masked text instead of the real
        // characters.
        DocumentView obscureView = m_views != null ? m_views.FirstOrDefault(v => v.Secret) : null;
        if (obscureView != null)
        {
            int lineLen = GetLineLength(_line, false);       
            return lineLen == 0 ? "" : new string(obscureView.ObsuredChar, lineLen);
        }

        // not obscured
        return GetTextForLine(_line);
    }

    public LineData GetDataForLine(int _line)
    {
        LineData result = null;
        // Gives null for out-of-range lines and for lines that have not been colour coded.
        if (_line < GetLineCount() && _line > -1)
        {
            result = this.m_textBuffer.CurrentSnapshot.GetLine(_line).UserData as LineData;
        }
        return result;
    }

	public int GetLineLength(int _line, bool includeLineFeed = false)
	{
		// Out-of-range lines report 0, the same as an empty line.
		if (_line >= 0 && _line < GetLineCount())
		{
			var curLine = m_textBuffer.CurrentSnapshot.GetLine(_line);
			var result = curLine.Length;
			if (includeLineFeed)
				result += curLine.LineFeedLength;
			return result;
		}
		return 0;
	}

	public int GetLineCount()
	{
        return m_textBuffer.CurrentSnapshot.LineCount;
	}

	public void SetBreakpoints(List<LineId> _lines)
	{
		// The tracker is created on first use. Set then replaces the whole breakpoint set with
		// _lines.
		if (m_breakpoints == null)
			m_breakpoints = new TrackedLines(this);
		m_breakpoints.Set(_lines);
	}

	public bool AddBreakpoint(LineId _lineId)
	{
		if (m_breakpoints == null)
			m_breakpoints = new TrackedLines(this);
		return m_breakpoints.Add(_lineId);
	}

	public bool RemoveBreakpoint(int _id)
	{
		// With no tracker there are no breakpoints, so there is nothing to remove.
		if (m_breakpoints == null)
			return false;
		return m_breakpoints.Remove(_id);
	}

    /// <summary>
    /// Marks lines by zero-based index. Indices out of range are ignored. Lines are only ever set
    /// read-only here, and the flag is stored on the current snapshot's line objects.
    /// </summary>
    public void SetReadOnlyLines(System.Collections.Generic.IList<int> _lineNumberList)
    {
        var lineCount = GetLineCount();
        foreach (var lineNumber in _lineNumberList)
        {
            if (lineNumber >= 0 && lineNumber < lineCount)
            {
                m_textBuffer.CurrentSnapshot.GetLine(lineNumber).ReadOnly = true;
            }
        }
    }

    /// <summary>
    /// Returns zero-based indices of read-only lines, in ascending order.
    /// </summary>
    public System.Collections.Generic.IList<int> GetReadOnlyLines()
    {
        var result = new System.Collections.Generic.List<int>();
        var lineNumber = 0;
        foreach (var line in m_textBuffer.CurrentSnapshot.Lines)
        {
            if (line.ReadOnly)
            {
                result.Add(lineNumber);
            }
            lineNumber++;
        }
        return result;
    }

    /// <summary>
    /// Raw deletion: no validation and no recolouring. Callers follow up with RecolourChangedLines,
    /// directly or through PostOpRefresh.
    /// </summary>
    internal void Delete(int line, int position, int length)
	{
		m_textBuffer.Delete(new TextPos(line, position), length);
	}

	internal void Insert(int line, int position, string _text)
	{
        // A rejected string is dropped silently, with nothing inserted and no error.
        if (TextValidator != null && !TextValidator(_text))
			return;

		m_textBuffer.Insert(new TextPos(line, position), _text);
	}

    /// <summary>
    /// Strips any trailing run of "\n" and "\r" in any mix. Example: "x\r\n\n" loses "\n", then
    /// "\n" and "\r" on the second pass, becoming "x", and the third pass finds nothing and stops.
    /// </summary>
    private string StripNewlineChars(string _text)
    {
        // remove new lines from end

        bool cont = true;
        while (cont)
        {
            bool hasNN = false;
            if (_text.EndsWith("\n"))
            {
                _text = _text.Remove(_text.Length - 1);
                hasNN = true;
            }

            bool hasRR = false;
            if (_text.EndsWith("\r"))
            {
                _text = _text.Remove(_text.Length - 1);
                hasRR = true;
            }

            cont = hasNN || hasRR; // keep going
        }

        return _text;
    }

	/// <summary>
	/// Replaces _text.Count lines starting at _line one for one. The caller's list is edited in
	/// place to drop line breaks. If validation rejects an entry, the method returns with earlier
	/// entries already stripped and the buffer untouched.
	/// </summary>
	public void ReplaceLines(int _line, List<string> _text)
	{
        // remove line breaks !
        for (int i = 0; i < _text.Count; i++)
        {
            _text[i] = StripNewlineChars(_text[i]);

            if (TextValidator != null && !TextValidator(_text[i]))
                return;
        }

		m_textBuffer.DeleteLines(_line, _text.Count);
		m_textBuffer.InsertLines(_line, _text);

        // do colour coding !		
        RecolourChangedLines();

        if (OnDocumentChanged.HasListeners)
        {
            // notify all views in case something needs to react (e.g. update cursor position)
            DocumentView view = null;
            OnDocumentChanged.Throw(view);
        }
	}

    /// <summary>
    /// Replaces text within one line. Only the length of _text is used, to fix how many characters
    /// are deleted at _charNum. Out-of-range lines are ignored.
    /// </summary>
    public void ReplaceText(string _text, string _replace, int _line, int _charNum)
    {
        if (_line < 0 || _line >= GetLineCount())
            return;

        TextEditInfo textEditInfo = new TextEditInfo();

        // BeginEdit receives positions spanning the old text, with its end as CursorStart and its
        // start as CursorEnd.
        textEditInfo.CursorStart = new TextPos(_line, _charNum + _text.Length);
        textEditInfo.CursorEnd = new TextPos(_line, _charNum);
        TextBuffer.BeginEdit(textEditInfo);

        Delete(_line, _charNum, _text.Length);
        Insert(_line, _charNum, _replace);

        // do colour coding !
        RecolourChangedLines();

        Modified = true;

        // The change notice names the first registered view, or null when there are none.
        DocumentView view = (Views != null && Views.Count > 0) ? Views[0] : null;

        // Tells the code definition that this document's content changed.
        CodeDef.Dirty(this);

        if (OnDocumentChanged.HasListeners)
        {
            // notify all views in case something needs to react (e.g. update cursor position)
            OnDocumentChanged.Throw(view);
        }
    }

	public void DeleteLines(int line, int length)
	{
		m_textBuffer.DeleteLines(line, length);
	}

	internal void DeleteLineBreak(int line)
	{
		// Merges the line with the one after it by removing the break between them.
		m_textBuffer.JoinLines(line);
	}

	// For identifying tab stops etc.
	internal int DisplayXToCharPos(int _dispX, int _line)
	{
        if (GetLineCount() > 0)
        {
            // The line is clamped into range instead of rejected. Unlike the other display
            // helpers, this assumes the line already has LineData.
            _line = MathHelper.Clamp(_line, 0, GetLineCount() - 1);

            LineData curData = m_textBuffer.CurrentSnapshot.GetLine(_line).UserData as LineData;
            var lineText = GetTextForLineWithObscurity(_line);
            if (curData.displayMetrics == null)
                curData.displayMetrics = m_client.CalculateLineDisplayMetrics(lineText, curData.colourSpans, this);

            // Maps a pixel x to a character index using the line's cached metrics and the client's
            // space width.
            return curData.displayMetrics.GetPosAtWidth(_dispX, m_client.GetSpaceWidth(this), lineText);
        }
        return 0;
	}   

	/// <summary>
	/// Converts a column to a pixel x, computing and caching metrics on demand. Out-of-range lines
	/// and lines without LineData give 0, and the missing-data case is logged.
	/// </summary>
	public int CharPosToDisplayX(int _charPos, int _line, bool _useStartPos = true)
	{
		if (_line >= 0 && _line < GetLineCount())
		{
            LineData curData = m_textBuffer.CurrentSnapshot.GetLine(_line).UserData as LineData;
            if (curData == null)
            {
                Log.WriteLine((eLog)(-1), "---- Document GetDisplayWidth line data is null, returning 0");
                return 0;
            }

            if (curData.displayMetrics == null)
            {
                var lineText = GetTextForLineWithObscurity(_line);
                curData.displayMetrics = m_client.CalculateLineDisplayMetrics(lineText, curData.colourSpans, this);
            }

            return curData.displayMetrics.GetWidthAtPos(_charPos, m_client.GetSpaceWidth(this), _useStartPos);
        }
		return 0;
	}

    // Gets the width of the character at the given position
    internal int GetCharDisplayWidth(int _charPos, int _line)
    {
        if (_line >= 0 && _line < GetLineCount())
        {
            LineData curData = m_textBuffer.CurrentSnapshot.GetLine(_line).UserData as LineData;
            if (curData != null)
            {
                if (curData.displayMetrics == null)
                {
                    var lineText = GetTextForLineWithObscurity(_line);
                    curData.displayMetrics = m_client.CalculateLineDisplayMetrics(lineText, curData.colourSpans, this);
                }
                return curData.displayMetrics.GetCharWidth(_charPos);
            }
        }
        return 0;
    }

    /// <summary>
    /// Full pixel width of a line, built the same way as in CharPosToDisplayX.
    /// </summary>
    public int GetDisplayWidth(int _line)
    {
        if (_line >= 0 && _line < GetLineCount())
        {
            LineData curData = m_textBuffer.CurrentSnapshot.GetLine(_line).UserData as LineData;
            if (curData == null)
            {
                Log.WriteLine((eLog)(-1), "---- Document GetDisplayWidth line data is null, returning 0");
                return 0;
            }

            if (curData.displayMetrics == null)
            {
                var lineText = GetTextForLineWithObscurity(_line);
                curData.displayMetrics = m_client.CalculateLineDisplayMetrics(lineText, curData.colourSpans, this);
            }
            return curData.displayMetrics.GetLineWidth();
        }
        return 0;
    }

	internal int WhitespaceIndentLine(int _line, int _displayIndent)
	{
		// Returns the length of the generated whitespace, which is what the caret should advance
		// by.
		string ws = MakeWhitespace(0, _displayIndent);
		Insert(_line, 0, ws);
		return ws.Length;
	}

	/// <summary>
	/// Builds whitespace covering a pixel span. With tab width 32, space width 8 and the span 20 to
	/// 90: the width is 70 and the first stop is 12 away, so there are 1 + 58/32 = 2 tabs, leaving
	/// 70 - (12 + 32) = 26. Then 26/8 in integer division gives 3 spaces. Without KeepTabs the
	/// result is 70/8 = 8 spaces.
	/// </summary>
	internal string MakeWhitespace(int _dispWidthStart, int _displayWidthEnd)
    {
		string whiteSpace = string.Empty;
		int displayWidth = _displayWidthEnd - _dispWidthStart;
        if (displayWidth > 0)
        {
            if (Options.KeepTabs)
            {
                // Create as many whole tabs as we can, and then create extra space
                int tabWidth = m_client.GetTabWidth(this);
                int numTabs = 0;
                int extraSpaceWidth = displayWidth;
                // The first tab only fills the gap to the next stop, and later tabs are full
                // width.
                int gapToTab = tabWidth - (_dispWidthStart % tabWidth);

                if (displayWidth >= gapToTab)
                {
                    numTabs = 1 + (displayWidth - gapToTab) / tabWidth;
                    extraSpaceWidth = displayWidth - (gapToTab + (numTabs - 1) * tabWidth);
                }

                int numSpaces = (int)(extraSpaceWidth / m_client.GetSpaceWidth(this) + 0.5f);
                
                StringBuilder outputTempString = new StringBuilder();
                outputTempString.Append('\t', numTabs);
                outputTempString.Append(' ', numSpaces);
                whiteSpace = outputTempString.ToString();
            }
            else
            {
                int numSpaces = (int)(displayWidth / m_client.GetSpaceWidth(this) + 0.5f);
                whiteSpace = new String(' ', numSpaces);
            }
        }
        return whiteSpace;
	}

	/// <summary>
	/// Pads the end of a line so it reaches _displayX. Building the whitespace from the current
	/// width keeps tabs aligned to the stops. Lines already that wide are left alone.
	/// </summary>
	internal void WhitespacePadLine(int _line, int _displayX)
	{
		int curWidth = GetDisplayWidth(_line);
		if (curWidth < _displayX)
		{
			string ws = MakeWhitespace(curWidth, _displayX);
			Insert(_line, GetLineLength(_line), ws);
		}
	}

	internal int DeTabLine(int _line)
	{
		string lineText = GetTextForLine(_line);
		int tabSize = m_settings.Options.TabSize;

		int thetab;

		// The helper returns how many characters to remove and, through thetab, where to start.
		int count = TextUtil.UntabDeleteCount(lineText, tabSize, out thetab);
		if (count > 0)
		{
			Delete(_line, thetab, count);
		}

		return count;
	}

	// Only call if curPos is inside leading ws and symmetric = false
	// Returns how much the caret has advanced
	internal int DeTabAtPosition(int _line, int _charPos)
	{
		string lineText = GetTextForLine(_line);
		if (_charPos <= 0)
			return 0;

		// tabWidth here holds the space width, and it is used as the closeness threshold below.
		int displayX = CharPosToDisplayX(_charPos, _line);
		int tabWidth = m_client.GetSpaceWidth(this);

		// Don't extend the gap. I.e. get the highest tab stop that is still behind displayX
		int previousTabStop = GetPreviousTabStop(_line, displayX);
		// When the caret is less than half that width past the stop, the target becomes the stop
		// before it. Example: tab 32, space 8, caret at x 40 gives stop 32; 40 - 32 = 8, which is
		// not below 4, so the target stays 32.
		if (displayX - previousTabStop < tabWidth * 0.5f)
		{
			// Back to the next one back, as the whitespace is more than a tab stop back
			previousTabStop = GetPreviousTabStop(_line, previousTabStop);
		}

		// Save char count
		int originalCharPos = _charPos;

		// OK Move left to find the char to start removing, starting with the existing char on the left
		int tmpCol = _charPos;
		// Walks left until the display x reaches the target stop or a non-whitespace character is
		// met. Continuing the example, column 4 sits at x 32, so one space is removed and the
		// method returns 1.
		for (; tmpCol > 0; tmpCol--)
		{
			int prevDispWidth = displayX;
			displayX = CharPosToDisplayX(tmpCol, _line);

			if (displayX <= previousTabStop)
			{
				// If the previous position is closer to the tab stop than the current one, keep the previous position
				float distFromCurrent = Math.Abs(previousTabStop - prevDispWidth);
				float distFromTabStop = previousTabStop - displayX;
				// Steps back right one column when the previous position was nearer the stop. The
				// tmpCol check keeps at least one character removed.
				if (distFromCurrent < distFromTabStop && tmpCol < originalCharPos - 1)
				{
					tmpCol++;
				}
				break;
			}
			else if (tmpCol - 1 < lineText.Length && !Char.IsWhiteSpace(lineText[tmpCol - 1]))
			{
				// Hmm, non white space found, so never mind retabbing
				break;
			}
		}

		// count of characters dispersed
		int numDispersed = originalCharPos - tmpCol;
		// Both ends are clamped to the line text, because the caret can lie beyond the line's end,
		// in virtual space.
		var deleteStart = Math.Min(tmpCol, lineText.Length);
		var lenToDelete = Math.Min(originalCharPos, lineText.Length) - deleteStart;
		if (lenToDelete > 0)
			Delete(_line, deleteStart, lenToDelete);

		return numDispersed;
	}

	// Returns the display offset of the previous tabstop
	internal int GetPreviousTabStop(int _line, int _displayX)
	{
		int tabWidth = m_client.GetTabWidth(this);

		int mod = (_displayX % tabWidth);

		if ((mod > 0) || (_displayX <= 0))
		{
			return _displayX - mod;
		}

		return _displayX - tabWidth;
	}

	internal int GetNextTabStop(int _line, int _displayX)
	{
		int tabWidth = m_client.GetTabWidth(this);

		int toAdd = (tabWidth - (_displayX % tabWidth));

		// Always strictly ahead: with tab width 32, x 40 gives 64 and x 64 gives 96.
		return _displayX + toAdd;
	}

	internal int GetSpaceWidth()
	{
		return m_client.GetSpaceWidth(this);
	}

	// Returns the end char pos of the insert
	internal int InsertTextAtDisplayX(int _line, int _displayX, string _text, out int _cposStart)
	{
		string lineText = GetTextForLine(_line);

		int charOffset = DisplayXToCharPos(_displayX, _line);

		// A target beyond the line end is reached by padding with whitespace first. _cposStart
		// then points after the padding, and the returned end is the new line length.
		if (charOffset > lineText.Length)       
		{
			// Add some whitespace
			int lineDispWidth = GetDisplayWidth(_line);
			string ws = MakeWhitespace(lineDispWidth, _displayX);
			_cposStart = lineText.Length + ws.Length;
			Insert(_line, lineText.Length, ws + _text);
            return GetLineLength(_line);
		}

		_cposStart = charOffset;
		Insert(_line, charOffset, _text);

        // Inside the line, the end column is the insertion point plus the inserted text's length.
        return charOffset + _text.Length;
	}

	// How many spaces preceded _cpos
	internal int TrimSpacesCount(int _line, int _cpos)
	{
		// Counts only ' ' characters, not tabs, going back from _cpos. A _cpos past the end is
		// clamped to the line length.
		string lineText = GetTextForLine(_line);

		if (_cpos >= lineText.Length)
			_cpos = lineText.Length;

		int toDel = 0;
		for (int j = _cpos - 1; j >= 0; j--)
		{
			if (lineText[j] != ' ')
				break;
			toDel++;
		}

		return toDel;
	}

    internal void ColourCodeAll()
    {
        // Split span into counted lines
        ColourCodeLines(0, GetLineCount());
    }

    /// <summary>
    /// Colour codes the text range given, to the current colour definition
    /// </summary>
    internal void ColourCodeLines(int _from, int _count)
    {
        if (_count <= 0)
            return;

        ITextSnapshot snapshot = TextBuffer.CurrentSnapshot;

        int currLine = _from;
        int maxLines = GetLineCount();

        bool foundEndToken = false;
        eColourType lineStartCol = eColourType.None;
        eColourType lineFinalCol = eColourType.None;
        if (currLine > 0)
        {
            // The first line of the document starts with None. Later lines start from the previous
            // line's cached end colour, or Unknown when that line has no data.
            lineStartCol = (snapshot.GetLine(currLine - 1).UserData as LineData)?.endColour ?? eColourType.Unknown;            
        }

        int toLine = _from + _count;
        var nTemplate = 0;
        var countBrace = 0;

        maxLines = GetLineCount();

        while (!foundEndToken)
        {
            if (currLine >= maxLines)
                break;

            ITextSnapshotLine snapshotLine = TextBuffer.CurrentSnapshot.GetLine(currLine);

            LineData cachedData = snapshotLine.UserData as LineData;
            if (cachedData != null)            
                lineFinalCol = cachedData.endColour;            
            else lineFinalCol = eColourType.Unknown;

            lineStartCol = ColourCodeLine(snapshotLine, lineStartCol, currLine, ref nTemplate, ref countBrace);

            currLine++;
            // Stops only once past the requested range and when the recomputed end colour matches
            // the one cached before this pass.
            foundEndToken = (currLine >= toLine) && (lineStartCol == lineFinalCol); // trigger for a redraw
        } // while (currLine < maxLines && !foundEndToken)
    }

    internal eColourType ColourCodeLine(ITextSnapshotLine _line, eColourType _startCol, int _lineNum, ref int nTemplate, ref int countBrace)
    {
        eColourType finalCol = eColourType.PlainText;
        // A fresh LineData replaces the old one, so the line's cached display metrics are
        // discarded and computed again when next needed.
        LineData curData = new LineData();

        if (AllowColourCoding)
        {
            var spans = ColourCoding.GetSpansForText(_line.GetText(), _startCol, this, out finalCol, _lineNum, ref nTemplate, ref countBrace);
            curData.colourSpans = spans.ToArray();
        }
        else
        {
            // With colour coding off, the whole line becomes one PlainText span.
            ColourSpan span = new ColourSpan(0, _line.GetText().Length, eColourType.PlainText);
            curData.colourSpans = new[] { span };
        }

        curData.endColour = finalCol;
        curData.nTemplate = nTemplate;
        curData.countBrace = countBrace;        
        _line.UserData = curData;

        // This end colour becomes the start colour of the next line.
        return finalCol;
    }

    /// <summary>
    /// Update the colour coding on the lines
    /// </summary>
    public void RecolourChangedLines()
    {
        TextChangeInfo ci = this.m_textBuffer.GetChangeInfo();
        if (ci != null)
        {
            // A change where LineTo equals LineFrom gives a count of zero, and nothing is
            // recoloured.
            ColourCodeLines(ci.LineFrom, ci.LineTo - ci.LineFrom);
            if (m_breakpoints != null)
                m_breakpoints.LinesChanged(ci);
            // Fold regions are notified of the same line range so they can invalidate regions.
            m_foldData.LinesChanged(ci); // potentially invalidate fold regions
        }
    }

    internal void BeginCommand(DocumentView _view, Command _cmd)
	{
		// Stores the cursor position and the command's base type on the view before the command
		// runs.
		_view.StoreCursorPos();
		_view.CurrentCommand = _cmd.BaseType;
	}

	internal void PostOpRefresh(DocumentView _view, Command _lastCmd)
	{
        // Recolouring comes first, so code completion and the view update work from current colour
        // spans.
        RecolourChangedLines();

        CodeEditor.CodeCompletion.Update(_lastCmd, _view);

        _view.PostOpUpdate(false);

        if (_lastCmd.IsEditOperation())
        {
            // Only edit commands copy the buffer's modified state back, which may raise the
            // modified-state event.
            Modified = m_textBuffer.Modified;

            // post changed events
            if (OnDocumentChanged.HasListeners)
                OnDocumentChanged.Throw(_view);            
        }

        _view.RaiseEvents();

        if (m_breakpoints != null)
        {
            // Breakpoint changes caused by line edits are forwarded to the editor's breakpoint
            // event.
            List<LineId> changes = m_breakpoints.GetChanges();
            if (changes != null)
                m_codeEditor.OnBreakpointsUpdated.Throw(this, changes);
        }
    }

	/// <summary>
	/// Returns false to reject a string. Insert then drops it, and ReplaceLines abandons the whole
	/// replacement.
	/// </summary>
	public delegate bool TextValidationDel(string _testString);

}

}
