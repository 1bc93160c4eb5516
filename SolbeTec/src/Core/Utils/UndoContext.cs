using System.Collections.Generic;

namespace SolbeTec.Core.Utils {

    //single class because you can never undo another undo as you are always creating a new actions stack which can be undone
    internal class UndoContext {

        internal Stack<UndoAction>		UndoActions     = new Stack<UndoAction>();
        internal Stack<UndoAction>		RedoActions     = new Stack<UndoAction>();

        //when creating a new undoable action we have to remove any redo actions
        internal void EmptyRedoActions() {
            // Each discarded redo action clears its added-object list before the stack is emptied,
            // since a new action makes those redos unreachable.
            foreach (UndoAction action in RedoActions) action.DiscardChanges();
            RedoActions.Clear();
        }
    }
}
