using System;

namespace FendaRen.Commands
{
  /// <summary>
  /// The low 12 bits (CommandMask) hold a sequential command code; direction and selection flags
  /// sit above it and are ORed in, for example MoveLine | MoveUp | ExtendSelection.
  /// </summary>
  [Flags]
  public enum eCommand
  {
    Invalid       = -1,
    None          =  0,

    /// <summary>
    /// Each later entry counts up by one from here; new commands must stay below CommandMask.
    /// </summary>
    MoveOne = 0x0001,   // single character left/right
    MoveToken,          // tokenised word left/right (ctrl + dir)
    MoveLine,           // one line up/down
    MovePage,           // one page up/down
    MoveDocument,       // to start/end of doc
    ScrollDocument,
    Home,               // to start of line
    End,                // to end of line

    InsertText,  // Text should be held in param string. Can be multiple lines
    DeleteBack,
    DeleteFwd,
    LineBreak,
    Tab,
    TabOut,
    DeTab,
    Cut,
    Copy,
    Paste,
    DeleteWordStart,
    DeleteWordEnd,
    DeleteLineBeforeCursor,
    DeleteLineAfterCursor,
    Duplicate,
    Undo,
    Redo,
    CommentBlock,
    UncommentBlock,
    SetCursorPos,
    SelectAtCursorPos,
    SelectLine,
    SelectAll,

    ToggleBreakpoint,
    ShowCodeCompletion,
    InsertCodeCompletion,
    Cancel,
    ShowSnippets,
    InsertSnippet,

    FoldAllRegions,
    UnfoldAllRegions,
    ExpandCollapseRegion,
    NextPreviousRegion,

    ToggleInsertOverwrite,
    InsertImeText,
    ExecutedCommand, // Not an actual command, but used to indicate whether command should be usable as a keymap command

    /// <summary>
    /// Must remain the last sequential code, since it gives the number of commands.
    /// </summary>
    CommandCount,   //not a command, used by the keymapping code to know how many commands are defined
    CommandMask = 0xFFF,

    MoveUp          =  0x1000, // up/down modifiers for single line, word, page moves
    MoveDown        =  0x2000, //

    MoveLeft = 0x4000, // left/right modifiers for single line, word, page moves
    MoveRight = 0x8000, //  
    
    ExtendSelection = 0x10000,
    ExtendColumnSelection = 0x20000,

    PreviousRegion = NextPreviousRegion | MoveUp,
    NextRegion = NextPreviousRegion | MoveDown,
  }
}
