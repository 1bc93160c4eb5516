/*
 * Checks language selection and lookup: the selected pack answers first, English answers the keys
 * the selected pack lacks, and unknown keys give a "String not found" text. Packs are added and
 * removed around each test because Language holds them statically.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	[Collection("CoreUtilsMacros")]
	public class LanguageTests
	{
		[Fact]
		public void SelectedLanguageFallsBackToEnglishThenReportsMissing()
		{
			Language.Initialise();
			var english = new LanguagePack("English", "English", "en", new Dictionary<string, string> { ["Greeting"] = "Hello", ["OnlyEnglish"] = "Only in English" });
			var french = new LanguagePack("French", "Français", "fr", new Dictionary<string, string> { ["Greeting"] = "Bonjour" });
			Language.AddLanguagePack(english);
			Language.AddLanguagePack(french);

			Assert.True(Language.Select("French"));
			Assert.Equal("Bonjour", Language.GetString("Greeting"));
			// French lacks this key, so English supplies it.
			Assert.Equal("Only in English", Language.GetString("OnlyEnglish"));
			Assert.Equal("String not found: Nowhere", Language.GetString("Nowhere"));
			Assert.False(Language.Select("Klingon"));

			Language.RemoveLanguagePack(french);
			Language.RemoveLanguagePack(english);
		}

		[Fact]
		public void SelectingByLanguageCodeStacksThatLanguage()
		{
			Language.Initialise();
			var english = new LanguagePack("English", "English", "en", new Dictionary<string, string> { ["Greeting"] = "Hello" });
			var french = new LanguagePack("French", "Français", "fr", new Dictionary<string, string> { ["Greeting"] = "Bonjour" });
			Language.AddLanguagePack(english);
			Language.AddLanguagePack(french);
			try
			{
				// "fr" matches the pack's code rather than its name.
				Assert.True(Language.Select("fr"));
				Assert.Equal("Bonjour", Language.GetString("Greeting"));
			}
			finally
			{
				// Selecting English again before the removal leaves no French selection behind for
				// later tests.
				Language.Select("English");
				Language.RemoveLanguagePack(french);
				Language.RemoveLanguagePack(english);
			}
		}
	}
}
