using System;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Various, semi-universal, extension methods
	/// </summary>
	public static class Extensions
    {
		/// <summary>
		/// Determines whether this type inherits from the specified interface, also
		/// supports generic interface types.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="interfaceName">Interface name.</param>
		public static bool Implements(this Type type, string interfaceName)
        {
            // The name lookup ignores case. Generic interfaces need their arity-suffixed name,
            // e.g. "IList`1", and GetInterface throws if the name matches more than one interface.
            return type.GetInterface(interfaceName, true) != null;
        }
    }
}
