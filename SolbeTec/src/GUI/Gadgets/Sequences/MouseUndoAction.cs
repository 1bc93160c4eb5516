/*
 * Records one drag over several canvas items as a single undo entry. The constructor builds undo
 * and redo delegates that capture the canvas and the item list. Undo puts each item back to its
 * original deltas and stashes the live ones, and redo restores the stashed deltas. RestoreState
 * runs the matching delegate between the begin and complete notifications. Redo depends on an
 * earlier undo, because only ApplyOriginalState fills the stash.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;

namespace SolbeTec.GUI.Gadgets.Sequences;

/// <summary>
/// Undo entry for a single drag that covers every item moved together.
/// </summary>
internal class MouseUndoAction : UndoAction
{
    private readonly IList<CanvasMouseInteractionItem> m_items;

    /// <summary>
    /// Set by the code that records the drag; HasChanges returns it as it is.
    /// </summary>
    public bool Changes { get; set; }

    private Action UndoAction;

    private Action RedoAction;

    public MouseUndoAction(SequenceCanvas _canvas, IList<CanvasMouseInteractionItem> _items)
    {
        m_items = _items;
        // The closure keeps the list reference it was given, so items added to or removed from
        // that list before an undo change which items are restored.
        UndoAction = delegate
        {
            foreach (CanvasMouseInteractionItem item in _items)
            {
                item.ApplyOriginalState();
            }
            // After the states are swapped, matrices are rebuilt top-down, then bounds and updates
            // run bottom-up so parents see their children's new bounds.
            _canvas.TraverseItems((_item) =>
                {
                    _item.RebuildMatrices(true);
                    return false;
                }, 
                (_item) =>
                {
                    _item.UpdateBoundsBasedOnChildren();
                    _item.UserUpdated();
                    return false;
                }
                , true);
            // Runs after the whole traversal, so the gizmo sees the rebuilt matrices and bounds.
            _canvas.UpdateViewportGizmo();
        };
        // Mirrors the undo path, but ApplyCurrentState writes back whatever the last
        // ApplyOriginalState stashed, so the rebuild is the same in both directions.
        RedoAction = delegate
        {
            foreach (CanvasMouseInteractionItem item in _items)
            {
                item.ApplyCurrentState();
            }
            _canvas.TraverseItems((_item) =>
                {
                    _item.RebuildMatrices(true);
                    return false;
                },
                (_item) =>
                {
                    _item.UpdateBoundsBasedOnChildren();
                    _item.UserUpdated();
                    return false;
                }
                , true);
            _canvas.UpdateViewportGizmo();
        };
    }

    /// <summary>
    /// Listeners are notified only if they exist, and the state always returns to Inactive,
    /// whichever restore type ran.
    /// </summary>
    public override void RestoreState(eRestoreType _restore)
    {
        switch (_restore)
        {
            case eRestoreType.Undo:
            {

                ActionState = eUndoActionState.Undoing;
                if (OnUndoActionBegin.HasListeners)
                {
                    OnUndoActionBegin.Throw();
                }

                UndoAction();
                if (OnUndoActionComplete.HasListeners)
                {
                    OnUndoActionComplete.Throw();
                }
                break;
            }
            case eRestoreType.Redo:
            {
                ActionState = eUndoActionState.Redoing;
                if (OnRedoActionBegin.HasListeners)
                {
                    OnRedoActionBegin.Throw();
                }

                RedoAction();
                if (OnRedoActionComplete.HasListeners)
                {
                    OnRedoActionComplete.Throw();
                }
                break;
            }
        }

        // Any restore type other than Undo or Redo runs no delegate and fires no event, and only
        // resets the state.
        ActionState = eUndoActionState.Inactive;
    }

    /// <summary>
    /// Item deltas are left as they are; cancelling only notifies listeners and clears the state.
    /// </summary>
    public override void Cancel()
    {
        if (OnActionCancelled.HasListeners)
        {
            OnActionCancelled.Throw();
        }

        ActionState = eUndoActionState.Inactive;
    }

    public override bool HasChanges()
    {
        return Changes;
    }

    public override void CommitChanges()
    {
    }

    public override void DiscardChanges()
    {
    }
}
