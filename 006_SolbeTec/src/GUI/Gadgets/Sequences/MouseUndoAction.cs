/*
 * Undo record for a mouse drag over canvas items. The constructor builds two closures over the
 * item list: undo puts each item's original deltas back, and redo restores the deltas stashed by
 * that undo. Both closures then walk the canvas to rebuild matrices and refresh bounds before
 * updating the viewport gizmo. RestoreState wraps the chosen closure in the begin and complete
 * events, and HasChanges reports whatever the caller stored in Changes.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;

namespace SolbeTec.GUI.Gadgets.Sequences;

internal class MouseUndoAction : UndoAction
{
  private readonly IList<CanvasMouseInteractionItem> m_items;
  private Action UndoAction;
  private Action RedoAction;

  public bool Changes { get; set; }

  public MouseUndoAction(SequenceCanvas _canvas, IList<CanvasMouseInteractionItem> _items)
  {
    this.m_items = _items;
    this.UndoAction = (Action) (() =>
    {
      foreach (CanvasMouseInteractionItem mouseInteractionItem in (IEnumerable<CanvasMouseInteractionItem>) _items)
        mouseInteractionItem.ApplyOriginalState();
      // The whole canvas is traversed, not only the dragged items. One callback rebuilds matrices,
      // and the other recomputes bounds from children and signals a user update.
      _canvas.TraverseItems((Func<CanvasItem, bool>) (item =>
      {
        item.RebuildMatrices(true);
        return false;
      }), (Func<CanvasItem, bool>) (item =>
      {
        item.UpdateBoundsBasedOnChildren();
        item.UserUpdated();
        return false;
      }));
      _canvas.UpdateViewportGizmo();
    });
    this.RedoAction = (Action) (() =>
    {
      // Redo depends on an earlier undo, because ApplyCurrentState puts back the deltas that
      // ApplyOriginalState stashed.
      foreach (CanvasMouseInteractionItem mouseInteractionItem in (IEnumerable<CanvasMouseInteractionItem>) _items)
        mouseInteractionItem.ApplyCurrentState();
      _canvas.TraverseItems((Func<CanvasItem, bool>) (item =>
      {
        item.RebuildMatrices(true);
        return false;
      }), (Func<CanvasItem, bool>) (item =>
      {
        item.UpdateBoundsBasedOnChildren();
        item.UserUpdated();
        return false;
      }));
      _canvas.UpdateViewportGizmo();
    });
  }

  public override void RestoreState(eRestoreType _restore)
  {
    switch (_restore)
    {
      case eRestoreType.UNDO:
        this.ActionState = eUndoActionState.UNDO;
        if (this.OnUndoActionBegin.HasListeners)
          this.OnUndoActionBegin.Throw();
        this.UndoAction();
        if (this.OnUndoActionComplete.HasListeners)
          this.OnUndoActionComplete.Throw();
        break;
      case eRestoreType.REDO:
        this.ActionState = eUndoActionState.REDO;
        if (this.OnRedoActionBegin.HasListeners)
          this.OnRedoActionBegin.Throw();
        this.RedoAction();
        if (this.OnRedoActionComplete.HasListeners)
          this.OnRedoActionComplete.Throw();
        break;
    }
    // ActionState returns to NONE after either branch, and also when the restore type matches
    // neither case.
    this.ActionState = eUndoActionState.NONE;
  }

  public override void Cancel()
  {
    if (this.OnActionCancelled.HasListeners)
      this.OnActionCancelled.Throw();
    this.ActionState = eUndoActionState.NONE;
  }

  public override bool HasChanges() => this.Changes;

  public override void CommitChanges()
  {
  }

  public override void DiscardChanges()
  {
  }
}
