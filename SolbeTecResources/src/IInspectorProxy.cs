using System;
using System.Collections.Generic;

namespace SolbeTec.Inspector
{
	/// <summary>
	/// An inspector extension that shows properties of its own for the inspected object: it is
	/// pointed at the object (Target) and says what undo must record when one of them is changed.
	/// </summary>
	public interface IInspectorProxy
	{
		object Target { get; set; }

		/// <summary>The objects an undo of a change made through the proxy records; null for none of its own.</summary>
		IEnumerable<object> GetUndoObjects(object _target);
	}

	/// <summary>How the inspector lays out an object or delegate it is given directly.</summary>
	[Flags]
	public enum PropertyTag
	{
		None = 0,
		/// <summary>The gadget gets a line of its own.</summary>
		SEPARATE_LINE = 1,
		/// <summary>The object is shown as one gadget; its class's inspectable members are not listed.</summary>
		IGNORE_PROPERTIES_ON_CLASS = 2,
	}
}
