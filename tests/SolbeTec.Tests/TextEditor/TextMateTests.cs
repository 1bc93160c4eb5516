using SolbeTec.TextEditor2.TextMate;
using Xunit;

namespace SolbeTec.Tests.TextEditor
{
	// The tokenizer searches each line with one pattern set per rule; these are the searches it
	// rests on (the tokenizer itself joins the build with the code document).
	public class TextMateTests
	{
		[Fact]
		public void A_set_reports_the_earliest_pattern_and_each_groups_span_in_characters()
		{
			var set = new OnigSet(new[] { @"\b(if|else)\b", "\"([^\"]*)\"" }, OnigRegexOptions.CaptureGroup);
			using var text = new OnigString("x \"é y\" if", true);

			var first = set.Match(text, 0, OnigRegexOptions.None);
			Assert.Equal(1, first.RuleIndex);
			Assert.Equal(new OnigRegion.Match(2, 7), first.Matches[0]);
			Assert.Equal(new OnigRegion.Match(3, 6), first.Matches[1]);

			var next = set.Match(text, first.Matches[0].End, OnigRegexOptions.None);
			Assert.Equal(0, next.RuleIndex);
			Assert.Equal(new OnigRegion.Match(8, 10), next.Matches[0]);
			Assert.Null(set.Match(text, 10, OnigRegexOptions.None));
		}

		[Fact]
		public void NotBeginPosition_stops_an_anchor_at_the_search_start_from_matching()
		{
			var set = new OnigSet(new[] { @"\Gab" }, OnigRegexOptions.CaptureGroup);
			using var text = new OnigString("xab", true);

			Assert.NotNull(set.Match(text, 1, OnigRegexOptions.None));
			Assert.Null(set.Match(text, 1, OnigRegexOptions.NotBeginPosition));
		}
	}
}
