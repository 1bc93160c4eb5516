namespace GameMakerLanguageServer
{
	/// <summary>
	/// Simple record or tracking a range between two numbers.
	/// We use this for tracking ranges in source text, line indices, and char
	/// indices. In general, the start is inclusive and the end is exclusive,
	/// just like slicing a span or step a for loop does.
	/// 
	/// Because there's so much different types of ranges in the compiler,
	/// don't assume these are character indices unless you KNOW they are.
	/// </summary>
	public record struct SourceRange(int Start, int End)
	{
		// Returns the absolute index gived a tranversed offset.
		public int? OffsetInto(int offset) 
		{
			var res = Start + offset;
			// The end itself is a valid result, so an offset that reaches exactly the end of the
			// range, such as a cursor after the last character, is still returned.
			if (res > End) 
			{
				return null;
			}
			return res;
		}
	}
}
