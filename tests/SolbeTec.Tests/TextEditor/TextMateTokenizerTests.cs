/*
 * Writes small TextMate grammars as plist XML into temp folders, loads them through
 * TextMateGrammarManager and checks the scopes the tokenizer assigns. The global FileSystem is set
 * up before each search, and each folder is deleted afterwards. Grammars are looked up by file
 * extension and filtered by scope name, since the manager is static and may hold grammars found by
 * other tests. The tests check how an open block carries across lines and how the \A anchor
 * behaves on later lines.
 */
using System.IO;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.TextEditor2.TextMate;
using Xunit;

namespace SolbeTec.Tests.TextEditor
{
	public class TextMateTokenizerTests
	{
		private const string Grammar = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0"">
<dict>
	<key>name</key><string>Mini</string>
	<key>scopeName</key><string>source.mini</string>
	<key>fileTypes</key><array><string>mini</string></array>
	<key>patterns</key>
	<array>
		<dict><key>name</key><string>keyword.control.mini</string><key>match</key><string>\b(if|else)\b</string></dict>
		<dict>
			<key>name</key><string>string.quoted.double.mini</string>
			<key>begin</key><string>""</string><key>end</key><string>""</string>
		</dict>
		<dict>
			<key>name</key><string>comment.block.mini</string>
			<key>begin</key><string>/\*</string><key>end</key><string>\*/</string>
		</dict>
	</array>
</dict>
</plist>";

		[Fact]
		public void A_grammar_found_for_its_file_type_tokenises_lines_and_carries_a_block_into_the_next()
		{
			string dir = Path.Combine(Path.GetTempPath(), "tm-" + System.Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "mini.tmLanguage"), Grammar);
			FileSystem.Initialise(new FileSystem_Local_NonAsync(new ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI()));
			try
			{
				TextMateGrammarManager.SearchLanguages(dir, SearchOption.TopDirectoryOnly);
				// The upper-case "MINI" extension still has to find the grammar.
				TextMateGrammar grammar = TextMateGrammarManager.GetAllViaFileExtension("scr_a.MINI").First(g => g.ScopeName == "source.mini");

				var lines = grammar.Tokenizer.TokenizeMultiLine("if \"a b\" /* x\ny */ else");
				// A character's scope is the innermost scope of the last token covering its index.
				string Scope(int line, int index) => lines[line].Last(t => t.StartIndex <= index && index < t.EndIndex).Scope.Last();
				Assert.Equal(2, lines.Count);
				Assert.Equal("keyword.control.mini", Scope(0, 0));
				Assert.Equal("string.quoted.double.mini", Scope(0, 4));
				// Index 8 is the space after "a b", so it has only the root scope; index 12 is the
				// x inside the comment.
				Assert.Equal("source.mini", Scope(0, 8));
				Assert.Equal("comment.block.mini", Scope(0, 12));
				// the comment opened on the first line goes on until its end on the second
				Assert.Equal("comment.block.mini", Scope(1, 0));
				Assert.Equal("keyword.control.mini", Scope(1, 6));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void A_string_start_anchor_matches_on_the_first_line_only()
		{
			string dir = Path.Combine(Path.GetTempPath(), "tm-" + System.Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// The copy gets its own scope name and the minib extension, plus a new first pattern
			// that matches #! only at \A, the start of the text. Its other patterns keep their
			// mini scope names.
			File.WriteAllText(Path.Combine(dir, "mini2.tmLanguage"), Grammar
				.Replace("source.mini", "source.minib").Replace("<string>mini</string></array>", "<string>minib</string></array>")
				.Replace("<key>patterns</key>\n\t<array>", "<key>patterns</key>\n\t<array>\n\t\t<dict><key>name</key><string>comment.line.shebang.mini</string><key>match</key><string>\\A#!.*</string></dict>"));
			FileSystem.Initialise(new FileSystem_Local_NonAsync(new ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI()));
			try
			{
				TextMateGrammarManager.SearchLanguages(dir, SearchOption.TopDirectoryOnly);
				TextMateGrammar grammar = TextMateGrammarManager.GetAllViaFileExtension("scr_a.minib").First(g => g.ScopeName == "source.minib");

				var lines = grammar.Tokenizer.TokenizeMultiLine("#!run\n#!x if");
				string Scope(int line, int index) => lines[line].Last(t => t.StartIndex <= index && index < t.EndIndex).Scope.Last();
				Assert.Equal("comment.line.shebang.mini", Scope(0, 0));
				// \A matches only at the start of the whole input, so the second line's #!x keeps
				// just the root scope, while if at index 4 is still a keyword.
				Assert.Equal("source.minib", Scope(1, 0));
				Assert.Equal("keyword.control.mini", Scope(1, 4));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
