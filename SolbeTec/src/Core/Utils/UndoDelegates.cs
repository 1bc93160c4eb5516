/*
 * Callback signatures for undo context changes and for undo or redo notifications.
 */
namespace SolbeTec.Core.Utils
{
    public delegate void UndoContextChangeDelegate(SolbeTec.Resources.UndoStackContext context);
    public delegate void UndoRedoEvent(bool _isUndo);
}
