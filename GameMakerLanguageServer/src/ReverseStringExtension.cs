/*
 * Reverses a string's UTF-16 code units, letting completion regexes scan backward from the cursor.
 */
using System;

namespace GameMakerLanguageServer
{
	public static class ReverseStringExtension
	{
		public static string ReverseString(this string s)
		{
			char[] charArray = s.ToCharArray();
			Array.Reverse(charArray);
			return new string(charArray);
		}
	}
}
