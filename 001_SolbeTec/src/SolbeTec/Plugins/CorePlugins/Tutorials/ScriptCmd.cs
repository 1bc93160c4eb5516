/*
 * Holds one tutorial script command as a type name plus an ordered list of name/value arguments,
 * looked up by name ignoring case, with the first match winning.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.Plugins.CorePlugins.Tutorials
{
	class ScriptCmd
	{
		public string Type;
		public List<Argument> Args;

		public class Argument
		{
			public string Name;
			public string Value;

			public Argument(string _name, string _val)
			{
				Name = _name;
				Value = _val;
			}
		}

		public ScriptCmd(string _type, List<Argument> _args)
		{
			Type = _type;
			Args = _args;
		}

		public bool FindArgValue(string _argName, out string _val)
		{
			_val = null;

			foreach (Argument _Arg in Args)
			{
				if (_Arg.Name.Equals(_argName, StringComparison.OrdinalIgnoreCase))
				{
					_val = _Arg.Value;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A first match whose value isn't an integer returns false and leaves _val at 0 from
		/// TryParse; with no match _val is unchanged.
		/// </summary>
		public bool FindArgValueInt(string _argName, ref int _val)
		{
			foreach (Argument _Arg in Args)
			{
				if (_Arg.Name.Equals(_argName, StringComparison.OrdinalIgnoreCase))
				{
					if (int.TryParse(_Arg.Value, out _val))
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			return false;
		}
	}

}
