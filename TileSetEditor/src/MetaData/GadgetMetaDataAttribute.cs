using System;

namespace SolbeTec.MetaData
{
	/// <summary>
	/// Names a gadget class as layouts know it (the layout manager registers gadgets by their
	/// class name, which the names given here repeat).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class GadgetMetaDataAttribute : Attribute
	{
		public string name;
	}
}
