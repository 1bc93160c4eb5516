/*
 * An undo entry whose undo and redo work come from two delegates instead of saved state.
 * RestoreState marks the action Undoing or Redoing and raises the begin event only when it has
 * listeners. It then runs the matching delegate, raises the complete event, and returns
 * ActionState to Inactive.
 */
using System;

namespace SolbeTec.Core.Utils
{
    public class UserUndoAction : UndoAction
    {
        /// <summary>
        ///     Delegate to perform the action on undo
        /// </summary>
        public System.Action UndoAction
        {
            get; set;
        }

        /// <summary>
        ///     Delegate to perform the action on redo
        /// </summary>
        public System.Action RedoAction
        {
            get; set;
        }

        public override void RestoreState(eRestoreType _restore)
        {
            // A value other than Undo or Redo runs no delegate and only resets ActionState. If the
            // chosen delegate is unset, the call throws and the Inactive reset below is skipped.
            switch (_restore)
            {
                case eRestoreType.Undo:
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
                case eRestoreType.Redo:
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
            ActionState = eUndoActionState.Inactive;
        }

        public override void Cancel()
        {
            if (OnActionCancelled.HasListeners)
            {
                OnActionCancelled.Throw();
            }
            ActionState = eUndoActionState.Inactive;
        }

        /// <summary>
        /// Always reports changes. Commit and discard below are empty because the delegates carry
        /// everything this entry needs.
        /// </summary>
        public override bool HasChanges()
        {
            return true;
        }

        public override void CommitChanges()
        {
            
        }

        public override void DiscardChanges()
        {
            
        }
    }
}
