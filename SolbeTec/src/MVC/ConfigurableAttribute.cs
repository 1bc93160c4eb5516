using System;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Marks a model property whose value can differ per configuration (held in a ConfigDelta).
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class ConfigurableAttribute : Attribute
	{
		public string Name { get; private set; }

		public ConfigurableAttribute(string _name)
		{
			Name = _name;
		}
	}
}
