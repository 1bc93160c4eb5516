using System;

namespace SolbeTec.DnD
{
	/// <summary>
	/// The kind of code a DnD library's actions produce; a library names its mode in its JSON file.
	/// </summary>
	public enum eDnDMode
	{
		Default,
		Shading,
	}

	/// <summary>
	/// How DnD actions are exported to code: plainly, as a clean script that replaces them, or as a
	/// preview.
	/// </summary>
	[Flags]
	public enum eDnDConversionFlags
	{
		None = 0,
		ToCleanScript = 1,
		ToPreview = 2,
	}
}

namespace SolbeTec.DnD.Constraints
{
	/// <summary>
	/// A rule on what an argument gadget accepts; declined input may be cut down to what the rule
	/// accepts.
	/// </summary>
	public interface IDnDInputConstraint<T>
	{
		bool CanAcceptInput(T _input);
		bool TryMakeInputAcceptable(T _declinedInput, out T _acceptedInput);
	}
}
