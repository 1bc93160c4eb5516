using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.GoTo
{
	public class FuzzySearchTests
	{
		[Fact]
		public void Query_words_match_as_runs_and_the_runs_are_highlighted()
		{
			var settings = new FuzzySearch.SearchSettings(true, false, 0, true);

			int score = FuzzySearch.StringSimilarity("spr_player", "play spr", settings, out FuzzySearch.Match[] matches);

			// each word is one run; a run of n letters scores n plus n - 1
			Assert.Equal(7 + 5, score);
			Assert.Equal(new[] { (0, 3), (4, 8) }, System.Array.ConvertAll(matches, m => (m.Start, m.End)));
			string text = FuzzySearch.HighlightSearchResult("spr_player", new Colour(255, 255, 255), new Colour(255, 0, 0), matches);
			Assert.Equal("$c#FF0000FFspr$c#FFFFFFFF_$c#FF0000FFplay$c#FFFFFFFFer", text);
		}

		[Fact]
		public void A_letter_the_text_lacks_or_a_too_short_piece_gives_no_match()
		{
			var settings = new FuzzySearch.SearchSettings(false, false, 0, true);
			Assert.Equal(0, FuzzySearch.StringSimilarity("sprite", "spz", settings, out var none));
			Assert.Empty(none);

			// "obar" only matches as "ob" + "ar": allowed by default, refused once pieces must be 3 long
			Assert.Equal(4, FuzzySearch.StringSimilarity("obj_bar", "obar", settings, out _));
			settings.minMatchLengthQueryWord = 3;
			Assert.Equal(0, FuzzySearch.StringSimilarity("obj_bar", "obar", settings, out _));
		}
	}
}
