/*
 * Holds a loaded plugin's assembly and its init-only descriptive settings, plus a mutable list of
 * command functions that either AddCommand overload appends to.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins
{
	public class Plugin
	{
		public System.Reflection.Assembly TheAssembly;
	}

	[Serializable]
	public class PluginConfig
	{
		public string     Name         { get; init; }
		public string     LocalisedName { get; init; }
		public string     Version      { get; init; }
		public string     Description  { get; init; }

		public ePluginType PluginType { get; init; }
		
		public bool Required { get; init; }

		public void AddCommand(Function _command)
		{
			Commands.Add(_command);
		}
		/// <summary>
		/// Builds a Function from the given parts, with the operation defaulting to "execute" and
		/// the payload to null.
		/// </summary>
		public void AddCommand(string _name, string _command, string _description, string _operation = "execute", object _payload = null)
		{
			Commands.Add(new Function(_name, _command, _description, _operation, _payload));
		}
		
		public List<Function> Commands = new List<Function>();
	}
}
