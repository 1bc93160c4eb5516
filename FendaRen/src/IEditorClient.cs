/*
 * Declares what the editor needs from its host: document settings, resource lookups, keymap
 * commands, tab and space widths, clipboard access and line display metrics. It also defines
 * delegates for line edits, scrolling and selection changes, and the kinds of selection.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using FendaRen.Text;
using FendaRen.CodeFolding;
using SolbeTec.Resources;
using SolbeTec.Core;
using FendaRen.Commands;
using FendaRen.Input;
using FendaRen.Preferences;
using SolbeTec.Graphics;

namespace FendaRen
{
  public interface IDocumentSettings
  {
    ICodeEditorOptions Options { get; }
    ITextStyleConfig StyleConfig { get; }
  }

  public interface IEditorClient
  {
    LineDisplayMetrics CalculateLineDisplayMetrics(string _text, ColourSpan[] _cspans, Document _doc);
    Type FindResourceType(string _candidateName);
    IEnumerable<KeyValuePair<string, ResourceBase>> GetResourceNameList();
    /// <summary>
    /// The returned eCommand can combine a base command with direction and selection flag bits.
    /// </summary>
    eCommand GetKeymapCommand(KeyPressEvent keyPress);
    int GetTabWidth(Document _doc);
    int GetSpaceWidth(Document _doc);
    void SetSystemClipboardText(string _str);
    string GetSystemClipboardText();

    bool IsLayoutRestoring { get; }
  }

  internal delegate int LineEditOperation(int _line, int _column, string _text, bool _bMultiEdit);

  public enum eSelectionType
  {
    None,
    Line,
    Column,
    MultiEditColumn
  }

  public delegate void ScrollDocCallback(float _direction);
  public delegate void SelectionChangedCallback(DocumentView _docView);
}
