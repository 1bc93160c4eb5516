using System;
using System.Collections.Generic;

namespace SolbeTec.Resources.ExecutableCommandFramework
{
	/// <summary>
	/// One named piece of work an adapter hands out to be run later (e.g. writing a resource's
	/// own files when it is saved).
	/// </summary>
	public interface IExecutableCommand
	{
		string Name { get; }
		void Execute();
	}

	/// <summary>
	/// A command made from a name and the action that does the work.
	/// </summary>
	public class ExecutableCommand : IExecutableCommand
	{
		private readonly Action m_action;

		public string Name { get; }

		private ExecutableCommand(string _name, Action _action)
		{
			Name = _name;
			m_action = _action;
		}

		public static IExecutableCommand Of(string _name, Action _action) => new ExecutableCommand(_name, _action);

		public void Execute() => m_action?.Invoke();
	}

	/// <summary>
	/// Runs commands one after the other, in the order given.
	/// </summary>
	public static class Runner
	{
		public static void RunSequence(IEnumerable<IExecutableCommand> _commands)
		{
			if (_commands == null)
				return;
			foreach (IExecutableCommand command in _commands)
				command?.Execute();
		}
	}
}
