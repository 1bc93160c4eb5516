using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.PreferencesHelpers.Components;
using SolbeTec.Package;

namespace SolbeTec.Plugins.Build
{
	/// <summary>
	/// An immutable pairing of an id with its display name.
	/// </summary>
	public record IdNamePair( string id, string name );
}
