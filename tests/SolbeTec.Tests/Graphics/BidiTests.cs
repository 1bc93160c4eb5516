using System.Collections.Generic;
using System.Text;
using SolbeTec.Graphics;
using Xunit;

namespace SolbeTec.Tests.Graphics
{
	public class BidiTests
	{
		[Fact]
		public void RightToLeftRunIsReversedAndMirrored()
		{
			var map = new List<int>();
			// "ab " then Hebrew alef, bet, gimel with a bracket pair, then " cd"
			string shown = TextHelper.ApplyBidirectionalAlgorithm(new StringBuilder("ab \u05D0(\u05D1)\u05D2 cd"), map);
			Assert.Equal("ab \u05D2(\u05D1)\u05D0 cd", shown);
			Assert.Equal(new[] { 0, 1, 2, 7, 6, 5, 4, 3, 8, 9, 10 }, map);
		}

		[Fact]
		public void ArabicLettersTakeTheirJoiningForms()
		{
			var sb = new StringBuilder();
			// beh beh beh: initial, medial, final; then lam-alef becomes one ligature.
			TextHelper.GetContextualShapedString("\u0628\u0628\u0628 \u0644\u0627", sb);
			Assert.Equal("\uFE91\uFE92\uFE90 \uFEFB", sb.ToString());
		}
	}
}
