using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins
{
	/// <summary>
	/// The IDE's command bus. Every registered Function answers to its name and, when set, to the
	/// command it is attached to: executing "ide_loaded" runs the functions named "ide_loaded" and
	/// every function registered with "ide_loaded" as its command, in the order they were added.
	/// A "create" function carries the module type to activate as its payload.
	/// </summary>
	public static partial class Command
	{
		// #############################################################################################
		// Fields
		// #############################################################################################
		private static readonly object ms_Lock = new object();
		private static Dictionary<string, List<Function>> ms_Commands = new Dictionary<string, List<Function>>();
		private static Dictionary<long, Function> ms_Functions = new Dictionary<long, Function>();

		// #############################################################################################
		/// <summary>
		///		Start with an empty bus (PluginManager.Initialise calls this before anything registers).
		/// </summary>
		// #############################################################################################
		public static void Initialise()
		{
			lock (ms_Lock)
			{
				ms_Commands = new Dictionary<string, List<Function>>();
				ms_Functions = new Dictionary<long, Function>();
			}
		}

		// #############################################################################################
		/// <summary>
		///		Every registered function, keyed by each name it answers to.
		/// </summary>
		// #############################################################################################
		public static Dictionary<string, List<Function>> GetCommands()
		{
			lock (ms_Lock)
			{
				return ms_Commands.ToDictionary(_kv => _kv.Key, _kv => new List<Function>(_kv.Value));
			}
		}

		// #############################################################################################
		/// <summary>
		///		Register a function, bound to _object when it has a method; returns its id for remove.
		/// </summary>
		// #############################################################################################
		public static long add(Function _function, object _object)
		{
			if (_function.method != null && _object != null)
				_function.method.Object = _object;

			lock (ms_Lock)
			{
				_function.ReferenceCount++;
				ms_Functions[_function.ID] = _function;
				AddLookup(_function.name, _function);
				if (!string.IsNullOrEmpty(_function.command) && _function.command != _function.name)
					AddLookup(_function.command, _function);
			}
			return _function.ID;
		}

		public static long add(MethodInfo _method, object _object, string _name, string _command, string _description, string _operation = "command")
		{
			Function function = new Function(_name, _command, _description, _operation);
			function.method = new MethodContainer(_object, _method, null, null);
			return add(function, null);
		}

		public static long add(CommandCall_NoReturn _callback, string _name, string _command, string _description, string _operation = "command")
		{
			return add((Delegate)_callback, _name, _command, _description, _operation);
		}

		public static long add(Delegate _callback, string _name, string _command, string _description, string _operation = "command")
		{
			return add(_callback.Method, _callback.Target, _name, _command, _description, _operation);
		}

		// #############################################################################################
		/// <summary>
		///		Unregister the function add returned _id for.
		/// </summary>
		// #############################################################################################
		public static void remove(long _id)
		{
			lock (ms_Lock)
			{
				if (!ms_Functions.Remove(_id, out Function function))
					return;

				function.ReferenceCount--;
				foreach (string key in new[] { function.name, function.command })
				{
					if (key != null && ms_Commands.TryGetValue(key, out List<Function> list))
					{
						list.Remove(function);
						if (list.Count == 0)
							ms_Commands.Remove(key);
					}
				}
			}
		}

		// #############################################################################################
		/// <summary>
		///		A command is open to the user when a loaded plugin (plugins load by licence) registered it.
		/// </summary>
		// #############################################################################################
		public static bool CommandLicensed(string _command)
		{
			lock (ms_Lock)
			{
				return ms_Commands.ContainsKey(_command);
			}
		}

		// #############################################################################################
		/// <summary>
		///		Run every function answering to _command; returns the last result that was not null.
		/// </summary>
		// #############################################################################################
		public static object execute(string _command, params object[] _args)
		{
			return Run(_command, false, null, _args);
		}

		// #############################################################################################
		/// <summary>
		///		Run only the functions answering to _command that are bound to _object.
		/// </summary>
		// #############################################################################################
		public static object execute_object(string _command, object _object, params object[] _args)
		{
			return Run(_command, true, _object, _args);
		}

		// #############################################################################################
		// Internals
		// #############################################################################################
		private static void AddLookup(string _key, Function _function)
		{
			if (_key == null)
				return;

			if (!ms_Commands.TryGetValue(_key, out List<Function> list))
			{
				list = new List<Function>();
				ms_Commands.Add(_key, list);
			}
			list.Add(_function);
		}

		private static object Run(string _command, bool _bound, object _object, object[] _args)
		{
			Function[] functions;
			lock (ms_Lock)
			{
				if (_command == null || !ms_Commands.TryGetValue(_command, out List<Function> list))
					return null;
				// a handler may add or remove commands while this one runs
				functions = list.ToArray();
			}

			_args ??= Array.Empty<object>();
			object result = null;
			foreach (Function function in functions)
			{
				if (_bound && !ReferenceEquals(function.method?.Object, _object))
					continue;

				object ret = null;
				if (function.method != null)
				{
					try
					{
						ret = function.method.Call(FitArguments(function.method.SetMethod, _args));
					}
					catch (TargetInvocationException ex) when (ex.InnerException != null)
					{
						ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
					}
				}
				else if (function.operation == "create")
				{
					CreateModule(function, _args, ref ret);
				}

				if (ret != null)
					result = ret;
			}
			return result;
		}

		// Callers pass what the command's users know; the method gets as many as it takes, the
		// missing ones at their default.
		private static object[] FitArguments(MethodInfo _method, object[] _args)
		{
			ParameterInfo[] parameters = _method.GetParameters();
			if ((parameters.Length > 0 && parameters[^1].GetCustomAttributes(typeof(ParamArrayAttribute), false).Length > 0) || parameters.Length == _args.Length)
				return _args;

			object[] fitted = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				if (i < _args.Length)
					fitted[i] = _args[i];
				else if (parameters[i].HasDefaultValue)
					fitted[i] = parameters[i].DefaultValue;
				else if (parameters[i].ParameterType.IsValueType)
					fitted[i] = Activator.CreateInstance(parameters[i].ParameterType);
			}
			return fitted;
		}

		/// <summary>
		///		Activates the module type a "create" function carries (Command.Create.cs).
		/// </summary>
		static partial void CreateModule(Function _function, object[] _args, ref object _result);
	}
}
