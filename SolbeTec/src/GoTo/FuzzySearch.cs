using System;
using System.Collections.Generic;
using System.Text;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Fuzzy matching of a typed query against a name, as the Go To window, the marketplace and the
	/// sequence action picker use it. The query is matched in runs: each run is the longest piece of
	/// the rest of the query found in the text. The score counts the matched query characters (plus
	/// a bonus for longer runs when asked), and 0 means no match.
	/// </summary>
	public static class FuzzySearch
	{
		/// <summary>
		/// One matched run of the text, from Start up to (not including) End.
		/// </summary>
		public class Match
		{
			public int Start;
			public int End;

			public Match(int _start, int _end)
			{
				Start = _start;
				End = _end;
			}
		}

		/// <summary>
		/// How a query is matched.
		/// </summary>
		public class SearchSettings
		{
			/// <summary>Each run scores its length once more, less one, so whole words rank above scattered letters.</summary>
			public bool bonusForRuns;
			/// <summary>Letters must agree in case (callers usually lower both sides instead).</summary>
			public bool caseSensitive;
			/// <summary>A query with fewer (non-space) characters than this matches nothing.</summary>
			public int minMatchLength;
			/// <summary>Spaces in the query only split it into words, which may match anywhere in the text.</summary>
			public bool splitQueryWords;
			/// <summary>A run shorter than this fails the match, unless it finishes its query word.</summary>
			public int minMatchLengthQueryWord;

			public SearchSettings(bool _bonusForRuns, bool _caseSensitive, int _minMatchLength, bool _splitQueryWords)
			{
				bonusForRuns = _bonusForRuns;
				caseSensitive = _caseSensitive;
				minMatchLength = _minMatchLength;
				splitQueryWords = _splitQueryWords;
				minMatchLengthQueryWord = 1;
			}
		}

		/// <summary>
		/// A scored match of a text (the marketplace library derives its results from it).
		/// </summary>
		public class SearchResult
		{
			public readonly string Text;
			public readonly uint Priority;
			public float SimilarityScore;

			public SearchResult(string _text, uint _priority = 0)
			{
				Text = _text;
				Priority = _priority;
			}
		}

		/// <summary>
		/// Orders results best first: higher score, then higher priority, then by text.
		/// </summary>
		public class Search : IComparer<SearchResult>
		{
			public int Compare(SearchResult _a, SearchResult _b)
			{
				int order = _b.SimilarityScore.CompareTo(_a.SimilarityScore);
				if (order == 0)
					order = _b.Priority.CompareTo(_a.Priority);
				return order != 0 ? order : string.Compare(_a.Text, _b.Text, StringComparison.OrdinalIgnoreCase);
			}
		}

		// #############################################################################################
		/// <summary>
		/// Scores _text against _query. Runs follow each other along the text unless matchJumps is
		/// set, when each run may be anywhere in it. Returns 0 (and no matches) when any part of the
		/// query is not found.
		/// </summary>
		// #############################################################################################
		public static int StringSimilarity(string _text, string _query, SearchSettings _settings, out Match[] _matches, bool matchJumps = false)
		{
			_matches = Array.Empty<Match>();
			if (string.IsNullOrEmpty(_text) || string.IsNullOrEmpty(_query) || _settings == null)
				return 0;

			StringComparison comparison = _settings.caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			string[] words = _settings.splitQueryWords
				? _query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
				: new[] { _query.Replace(" ", "") };

			int queryChars = 0;
			foreach (string word in words)
				queryChars += word.Length;
			if (queryChars == 0 || queryChars < _settings.minMatchLength)
				return 0;

			var matches = new List<Match>();
			int score = 0;
			foreach (string word in words)
			{
				// Each word starts again from the start of the text, so words may come in any order
				int searchFrom = 0;
				int pos = 0;
				while (pos < word.Length)
				{
					int bestStart = -1;
					int bestLength = 0;
					int from = matchJumps ? 0 : searchFrom;
					// Longest piece of the rest of the word that the text holds
					for (int len = word.Length - pos; len > 0; --len)
					{
						int found = _text.IndexOf(word.Substring(pos, len), from, comparison);
						if (found >= 0)
						{
							bestStart = found;
							bestLength = len;
							break;
						}
					}

					bool finishesWord = pos + bestLength == word.Length;
					if (bestLength == 0 || (bestLength < _settings.minMatchLengthQueryWord && !finishesWord))
						return 0;

					matches.Add(new Match(bestStart, bestStart + bestLength));
					score += bestLength;
					if (_settings.bonusForRuns)
						score += bestLength - 1;
					pos += bestLength;
					searchFrom = bestStart + bestLength;
				}
			}

			matches.Sort((a, b) => a.Start.CompareTo(b.Start));
			_matches = matches.ToArray();
			return score;
		}

		// #############################################################################################
		/// <summary>
		/// Returns _text with colour codes (as FormattedLabel draws them) that show the matched runs in
		/// _highlightColour and the rest in _normalColour.
		/// </summary>
		// #############################################################################################
		public static string HighlightSearchResult(string _text, Colour _normalColour, Colour _highlightColour, Match[] _matches)
		{
			if (string.IsNullOrEmpty(_text) || _matches == null || _matches.Length == 0)
				return _text;

			string normal = "$c" + _normalColour.ToRGBAString();
			string highlight = "$c" + _highlightColour.ToRGBAString();
			var builder = new StringBuilder();
			int pos = 0;
			foreach (Match match in _matches)
			{
				int start = Math.Clamp(match.Start, pos, _text.Length);
				int end = Math.Clamp(match.End, start, _text.Length);
				if (start > pos)
					builder.Append(normal).Append(_text, pos, start - pos);
				if (end > start)
					builder.Append(highlight).Append(_text, start, end - start);
				pos = end;
			}
			if (pos < _text.Length)
				builder.Append(normal).Append(_text, pos, _text.Length - pos);
			return builder.ToString();
		}
	}
}
