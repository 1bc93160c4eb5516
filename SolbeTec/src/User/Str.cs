// Hidden string table: the program keeps its own strings (addresses, keys, messages) in an
// encoded table that is not part of the sources. Each member the code calls is here and returns
// no text; nothing is decoded and no text is put in the table's place.
namespace A
{
	internal static class Str
	{
		internal static string bAh { get { return string.Empty; } }
		internal static string bCB { get { return string.Empty; } }
		internal static string bHO { get { return string.Empty; } }
		internal static string bHP { get { return string.Empty; } }
		internal static string bHQ { get { return string.Empty; } }
		internal static string bHR { get { return string.Empty; } }
	}
}
