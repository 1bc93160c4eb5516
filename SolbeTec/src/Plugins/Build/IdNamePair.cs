/*
 * Positional record pairing an id with a name, compared by value.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.Build
{
	public record IdNamePair( string id, string name );
}
