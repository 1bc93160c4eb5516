using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Core.CoreOS.FileAPI
{
	/// <summary>
	/// Turns the dialogs' options into tinyfiledialogs arguments and its answers back into strings.
	/// </summary>
	public static class TinyFileDialogsHelpers
	{
		/// <summary>
		/// tinyfiledialogs returns a UTF-8 string it owns, or null when cancelled.
		/// </summary>
		public static string ConvertToString(IntPtr _result)
		{
			return _result == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(_result);
		}

		/// <summary>
		/// Every pattern of every filter in one list, as tinyfiledialogs takes a single filter:
		/// ("Images", "*.png;*.jpg") and ("Text", "*.txt") give "*.png", "*.jpg", "*.txt".
		/// </summary>
		public static string[] JoinFilters(List<Tuple<string, string>> _filters)
		{
			if (_filters == null)
				return Array.Empty<string>();
			return _filters
				.Where(f => !string.IsNullOrEmpty(f?.Item2))
				.SelectMany(f => f.Item2.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				.Distinct()
				.ToArray();
		}

		public static int ToInt(bool _value)
		{
			return _value ? 1 : 0;
		}
	}
}
