/*
 * Holds one line's text as a string replaced on each edit, along with its syntax tokens and a
 * cached render object. Every text change and every new FullTokens value drops the cache, and
 * Visual rebuilds it from the tokens and current theme when it is missing or the panel's zoom has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2.Text;

[DebuggerDisplay("{Text}")]
public sealed class TextBufferLine
{
    public string Text { get; private set; }
    public int Length => Text.Length;
    public int VerticalOffset { get; set; }
    
    private TmTokenLine fullTokens;
    public TmTokenLine FullTokens
    {
        get => fullTokens;
        set
        {
            fullTokens = value;
            visual = null;
        }
    }
    
    public TmTokenLine SmTokens { get; set; }

    private VisualLine visual;

    public VisualLine Visual
    {
        get
        {
            VisualLine result = visual;
            
            if (result == null || Math.Abs(result.ZoomFactor - TextEditorPanel.ZoomFactor) > float.Epsilon)
            {
                // Tokens that are null or empty give a visual with no tokens.
                result = fullTokens == null || fullTokens.Count == 0 ? 
                    new VisualLine(this, Array.Empty<TmToken>(), TextEditorPanel.Theme) : 
                    new VisualLine(this, fullTokens, TextEditorPanel.Theme);
                visual = result;
            }

            return result;
        }
    }

    public TextBufferLine(string _text)
    {
        Text = _text ?? throw new ArgumentNullException("_text");
        visual = VisualLine.Empty;
    }

    internal string Delete(int _pos, int _length)
    {
        var deleted = Text.Substring(_pos, _length);

        Text = Text.Remove(_pos, _length);

        visual = null;

        return deleted;
    }

    internal void Insert(int _pos, string _text)
    {
        if (Text.Length < _pos)
        {
            // Inserting past the end pads with spaces first: "ab" with _pos 4 and "x" becomes "ab
            // x".
            Text = Text.Insert(Text.Length, new string(' ', _pos - Text.Length));
        }

        Text = Text.Insert(_pos, _text);
        visual = null;

    }

    /// <summary>
    /// Cuts the line at _pos and returns the tail as a new line; at or past the end it returns an
    /// empty line and leaves this one as is.
    /// </summary>
    internal TextBufferLine Split(int _pos)
    {
        if (_pos >= Length)
        {
            return new TextBufferLine("");
        }
        
        var result = Text.Substring(_pos, Text.Length - _pos);

        Text = Text.Remove(_pos);
        visual = null;

        return new TextBufferLine(result);
    }

    public void RefreshVisual()
    {
        visual = null;
    }
}
