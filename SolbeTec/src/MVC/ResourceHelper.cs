using System;
using System.Collections;
using System.Linq;

namespace SolbeTec.MVC
{
	/// <summary>
	/// Helpers the MVC layer's validation and serialisation share over the registered models.
	/// </summary>
	public static partial class ResourceHelper
	{
		/// <summary>
		/// True when the two property values are equal; lists are equal when their items are.
		/// </summary>
		public static bool CompareResourcePropertyValue(object _a, object _b)
		{
			if (ReferenceEquals(_a, _b)) return true;
			if (_a == null || _b == null) return false;
			if (_a is IList && _b is IList && !(_a is string))
			{
				return ((IList)_a).Cast<object>().SequenceEqual(((IList)_b).Cast<object>());
			}
			return _a.Equals(_b);
		}
	}
}
