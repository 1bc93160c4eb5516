/*
 * Undo entry for a batch of added GMRItem objects. The caller supplies the undo and redo
 * callbacks, and each one receives the item list stored by CompleteUndoableAction.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    public class ImageListAdd_UndoAction : UserUndoAction
    {
        private List<GMRItem> AddedItems = new System.Collections.Generic.List<GMRItem>();

        public ImageListAdd_UndoAction(Action<List<GMRItem>> _undoAction, Action<List<GMRItem>> _redoAction)
        {
            ActionState = eUndoActionState.Creating;
            // The lambdas read the AddedItems field when they run, so they see the copy stored by
            // CompleteUndoableAction rather than the empty list present now.
            UndoAction = () => _undoAction(AddedItems);
            RedoAction = () => _redoAction(AddedItems);
        }

        public void CompleteUndoableAction(List<GMRItem> _addedItems)
        {
            ActionState = eUndoActionState.Inactive;
            // Copies the caller's list, so later changes to that list do not alter what undo and
            // redo receive.
            AddedItems = new System.Collections.Generic.List<GMRItem>(_addedItems);
        }

        public override void DiscardChanges()
        {
            AddedItems.Clear();
        }
    }
}
