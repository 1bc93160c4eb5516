using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.MVC;
using SolbeTec.Resources;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Where an undo action is in its life: being recorded, idle, or being applied.
	/// </summary>
	public enum eUndoActionState
	{
		Inactive,
		Creating,
		Undoing,
		Reverting,
		Redoing,
	}

	/// <summary>
	/// Which way RestoreState applies an action.
	/// </summary>
	public enum eRestoreType
	{
		Undo,
		Redo,
	}

	/// <summary>
	/// Raised with copies of the current context's undo and redo stacks whenever they change.
	/// </summary>
	public delegate void UndoStacksUpdated(Stack<UndoAction> _undoActions, Stack<UndoAction> _redoActions);

	/// <summary>
	/// One undoable step kept on an UndoContext's stacks: its id, description, state and the
	/// project-level command that replays it; subclasses store and restore the state itself.
	/// </summary>
	public abstract class UndoAction
	{
		public Guid id { get; set; }
		public string Description { get; set; }
		public eUndoActionState ActionState { get; set; } = eUndoActionState.Inactive;
		internal UndoActionContextCommand undoActionCommand { get; set; }

		public WeakEvent<Action> OnUndoActionBegin = new WeakEvent<Action>();
		public WeakEvent<Action> OnUndoActionComplete = new WeakEvent<Action>();
		public WeakEvent<Action> OnRedoActionBegin = new WeakEvent<Action>();
		public WeakEvent<Action> OnRedoActionComplete = new WeakEvent<Action>();
		public WeakEvent<Action> OnActionCancelled = new WeakEvent<Action>();

		public abstract void RestoreState(eRestoreType _restore);
		public abstract void Cancel();
		public abstract bool HasChanges();
		public abstract void CommitChanges();
		public abstract void DiscardChanges();
	}

	/// <summary>
	/// The undo and redo values of one object in a stored action: property values for resources,
	/// JSON deltas for MVC models.
	/// </summary>
	public class UndoState
	{
		public object Object { get; set; }
		public ModelBase MVCObject { get; set; }
		public Dictionary<string, object> Undo { get; set; }
		public Dictionary<string, object> Redo { get; set; }
		public string UndoJsonData { get; set; }
		public string RedoJsonData { get; set; }
	}

	/// <summary>
	/// The editor an action was recorded in: the command that opens it and the resources it had
	/// open, so undoing from the project can bring that editor back.
	/// </summary>
	public class UndoFocus
	{
		public string Command { get; private set; }
		public IReadOnlyList<ResourceBase> Ids { get; private set; }

		public UndoFocus(string _command, IReadOnlyList<ResourceBase> _ids)
		{
			Command = _command;
			Ids = _ids;
		}
	}

	/// <summary>
	/// The project-level command for an action recorded in an undo context: undo and redo hand
	/// the context and focus back to UndoManager, and return the focus to bring forward.
	/// </summary>
	internal class UndoActionContextCommand : IUndoCommand
	{
		private readonly UndoFocus m_focus;
		private readonly UndoContext m_context;
		private readonly Action<object, object> m_undo;
		private readonly Action<object, object> m_redo;

		public string Description { get; private set; }
		public ResourceBase Context => m_focus?.Ids?.FirstOrDefault();

		internal UndoActionContextCommand(string _description, UndoFocus _focus, UndoContext _context, Action<object, object> _undo, Action<object, object> _redo)
		{
			Description = _description;
			m_focus = _focus;
			m_context = _context;
			m_undo = _undo;
			m_redo = _redo;
		}

		public object Undo()
		{
			m_undo?.Invoke(m_context, m_focus);
			return m_focus;
		}

		public object Redo()
		{
			m_redo?.Invoke(m_context, m_focus);
			return m_focus;
		}
	}
}

namespace SolbeTec.Resources
{
	/// <summary>
	/// What UndoManager.OnContextChanged listeners are told has become the current undo context.
	/// </summary>
	public class UndoStackContext
	{
	}
}
