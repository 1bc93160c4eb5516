using System;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins
{
	public static partial class Command
	{
		// #############################################################################################
		/// <summary>
		///		A "create" function's payload is the module type; running it activates a new module
		///		with the command's arguments, and the module is the command's result.
		/// </summary>
		// #############################################################################################
		static partial void CreateModule(Function _function, object[] _args, ref object _result)
		{
			if (_function.payload is Type type)
				_result = PluginManager.ResourceEditorManager.ActivateModule(type, _args);
		}
	}
}
