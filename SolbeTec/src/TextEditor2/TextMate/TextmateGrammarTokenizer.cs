/*
 * Tokenizes text line by line with a compiled TextMate grammar. A StateStack of open rules carries
 * over from one line to the next. For each line, TokenizeString asks MatchRule for the next match
 * of the top rule's compiled set, pushes or pops frames, and has TokenCollection emit tokens
 * scoped by the names of the open rules. TokenizeLineBuffer feeds lines from a TextBuffer, and
 * TokenizeMultiLine splits a string on line feeds; both call Reset after each line because the
 * recorded positions index the finished line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SolbeTec.TextEditor2.Text;

namespace SolbeTec.TextEditor2.TextMate
{
	public sealed partial class TextMateGrammarTokenizer
	{
		/// <summary>
		/// The root rule forms the bottom frame of every stack, and comparing against it tells, at
		/// a line's end, whether a scope is still open.
		/// </summary>
		private readonly AstRuleBase rootId;
		private readonly TextMateGrammar grammar;
		/// <summary>
		/// Serializes TokenizeLineBuffer calls, since compiled rules share cached pattern lists
		/// whose end slots may be rewritten during matching.
		/// </summary>
		private readonly Object padLock = new();

		public TextMateGrammarTokenizer(TextMateGrammar grammar)
		{
			this.grammar = grammar;
			this.rootId = RuleFactory.CompileRule(grammar.RootRule);
		}

		/// <summary>
		/// Appends one token line per source line, starting at fromLine, to result, and returns how
		/// many lines were appended. The loop ends after count lines (extended while a scope stays
		/// open), at the end of the buffer or when the time budget runs out.
		/// </summary>
		public int TokenizeLineBuffer(List<TmTokenLine> result, TextBuffer lines, int fromLine, int count)
		{
			var watch = Stopwatch.StartNew();
			// The budget is half a frame in milliseconds, for example about 8.3 ms when IDE.FPS is
			// 60. It is checked before each line, so a run can exceed it by one line's work.
			var limitMs = 1000.0 / IDE.FPS / 2;

			var tokens = new TokenCollection();
			// Every call starts from the root state, so fromLine is tokenized as if no scope were
			// open before it.
			var stack = new StateStack(null, rootId, -1, -1, false, null!, null!, null!);

			lock (padLock)
			{
				count = Math.Min(count, lines.Count - fromLine);

				int iterationCount = 0;
				for (int i = fromLine; i < lines.Count && iterationCount < count && watch.ElapsedMilliseconds < limitMs; i++, iterationCount++)
				{
					var line = lines[i];
					var lineLength = line.Length;

					TokenizeString(line.Text, i == 0, ref stack, tokens);

					var lineTokens = tokens.GetResultAndReset(stack, lineLength, true);
					lineTokens.HasTrailingScope = stack.Parent != null && stack.Rule != rootId;

					result.Add(lineTokens);

					stack.Reset();

					// While the last planned line ends inside an open scope, one more line is
					// added. For example, count 1 with an unclosed block keeps going until a line
					// ends with no open scope, the buffer ends or the budget runs out.
					if (iterationCount >= (count - 1) && lineTokens.HasTrailingScope)
						count++;
				}

				return iterationCount;
			}
		}

		public List<TmTokenLine> TokenizeMultiLine(string source)
		{
			var result = new List<TmTokenLine>();
			var tokens = new TokenCollection();
			var stack = new StateStack(null, rootId, -1, -1, false, null!, null!, null!);
			bool isFirst = true;

			//Simulate lines
			int startIndex = 0;
			// Each simulated line keeps its trailing '\n'. For example, "a\nb" gives "a\n" (length
			// 2, with a line feed) and then "b" (length 1, without one). An empty string gives no
			// lines, and a final '\n' adds no empty line.
			while (startIndex < source.Length)
			{
				bool hasLineFeed;
				int lineLength;
				int endIndex = source.IndexOf('\n', startIndex);

				if (endIndex == -1)
				{
					hasLineFeed = false;
					endIndex = source.Length;
					lineLength = endIndex - startIndex;
				}
				else
				{
					hasLineFeed = true;
					lineLength = endIndex - startIndex + 1;
				}

				var line = source.Substring(startIndex, lineLength);

				TokenizeString(line, isFirst, ref stack, tokens);

				var lineTokens = tokens.GetResultAndReset(stack, lineLength, hasLineFeed);

				result.Add(lineTokens);
				stack.Reset();

				isFirst = false;
				startIndex = endIndex + 1; //Skip linefeed char;
			}

			return result;
		}

		private void TokenizeString(string lineText, Boolean isFirstLine, ref StateStack stack, TokenCollection tokens)
		{
			using var lineString = new OnigString(lineText, true);

			var linePos = 0;
			var anchorPosition = -1;

			while (true)
			{
				var result = MatchRule(lineString, isFirstLine, linePos, anchorPosition, stack);

				if (result is null)
				{
					tokens.EmitContentName(stack, lineText.Length);
					break;
				}

				var captureIndices = result.Matches;
				// This is false for a zero-width match at linePos; such matches reach the guards
				// below, which end the line instead of looping forever.
				var hasAdvanced = captureIndices.Length != 0 && captureIndices[0].End > linePos;

				if (result.Rule is null)
				{
					// We matched the `end` for this rule => pop it
					var rule = (AstBeginEndRule)stack.Rule;
					tokens.EmitContentName(stack, captureIndices[0].Start);

					stack = stack.WithContentName(stack.Name);

					HandleCaptures(stack, tokens, rule.EndCaptures, captureIndices);

					tokens.EmitContentName(stack, captureIndices[0].End);

					var popped = stack;
					stack = stack.Parent;
					// The parent resumes with the anchor it had when this scope was entered.
					anchorPosition = popped.AnchorPos;

					if (!hasAdvanced && popped.EnterPos == linePos)
					{
						/*
                          See https://github.com/Microsoft/vscode-textmate/issues/12
                          Let's assume this was a mistake by the grammar author and the
                          intent was to continue in this state at this position.
                         */
						stack = popped;
						tokens.EmitContentName(stack, lineText.Length);
						break;
					}
				}
				else
				{
					tokens.EmitContentName(stack, captureIndices[0].Start);

					var beforePush = stack;
					// The match is pushed as a new frame entered at linePos, and the flag records
					// whether the match reached the end of the line.
					stack = stack.Push(result.Rule, linePos, anchorPosition, captureIndices[0].End == lineText.Length, null!, result.Rule.Name!, result.Rule.Name!);

					if (result.Rule is AstBeginEndRule br)
					{
						HandleCaptures(stack, tokens, br.BeginCaptures, captureIndices);

						tokens.EmitContentName(stack, captureIndices[0].End);

						// Later patterns of this rule can anchor to where the begin match ended.
						anchorPosition = captureIndices[0].End;

						stack = stack.WithContentName(br.ContentName);

						// The end pattern refers to groups of the begin match, so the resolved end
						// text is stored on this frame for Compile to substitute.
						if (br.End.HasBackReferences)
							stack = stack.WithEndRule(RegexSource.ResolveBackReferences(lineText, captureIndices));


						// A zero-width begin for a rule already entered at this position would
						// push forever, so the push is undone and the line ends.
						if (!hasAdvanced && beforePush.ContainsRule(stack))
						{
							stack = stack.Pop();
							tokens.EmitContentName(stack, lineText.Length);
							break;
						}
					}
					else if (result.Rule is AstMatchRule mr)
					{
						HandleCaptures(stack, tokens, mr.Captures, captureIndices);

						tokens.EmitContentName(stack, captureIndices[0].End);
						// A match rule's frame exists only to scope its captures and is removed at
						// once.
						stack = stack.Pop()!;

						if (!hasAdvanced)
						{
							// A zero-width match also pops the enclosing frame, unless that frame
							// is the root, and then ends the line.
							stack = stack.Pop() ?? stack;
							tokens.EmitContentName(stack, lineText.Length);
							break;
						}
					}
					else
					{
						throw new InvalidOperationException();
					}

				}



				if (captureIndices[0].End > linePos)
				{
					// Advance stream
					linePos = captureIndices[0].End;
				}
			}
		}

		/// <summary>
		/// Emits tokens for the named groups of one match, using a stack of open groups so inner
		/// groups nest inside outer ones. For example, group 0 at [0,10) named a and group 1 at
		/// [2,5) named b yield [0,2) a, [2,5) b and [5,10) a, each after the open rules' names.
		/// Empty groups are skipped, and a group that starts after group 0 ends stops the loop.
		/// </summary>
		private void HandleCaptures(StateStack stack, TokenCollection tokens, Dictionary<int, string> captures, IReadOnlyList<OnigRegion.Match> captureIndices)
		{
			if (captures is null || captures.Count == 0)
				return;

			int maxCapture = Math.Min(captures.Count, captureIndices.Count);
			var stackValue = new Stack<(string Name, int End)>(maxCapture);

			int lastEnd = captureIndices[0].End;

			for (int i = 0; i < maxCapture; i++)
			{
				if (!captures.TryGetValue(i, out var name))
					continue;

				var match = captureIndices[i];
				var matchStart = match.Start;

				var tokenLength = match.End - match.Start;
				if (tokenLength == 0)
					continue;

				if (matchStart > lastEnd)
					break;

				while (stackValue.Count > 0 && stackValue.Peek().End <= matchStart)
				{
					var value = stackValue.Pop();
					tokens.EmitName(value.Name, stack, value.End);
				}

				if (stackValue.Count > 0)
					tokens.EmitName(stackValue.Peek().Name, stack, matchStart);
				else
					tokens.EmitContentName(stack, matchStart);

				stackValue.Push((name, match.End));
			}

			while (stackValue.Count > 0)
			{
				var value = stackValue.Pop();

				tokens.EmitName(value.Name, stack, value.End);
			}
		}

		/// <summary>
		/// NotBeginString is set after the first line and NotBeginPosition is set away from the
		/// anchor. This way, string-start and \G anchors match only on the first line and only at
		/// the anchor.
		/// </summary>
		private CompiledRule.MatchResult? MatchRule(OnigString lineText, bool isFirstLine, int linePos, int anchorPos, StateStack stack)
		{
			var rule = stack.Rule;

			OnigRegexOptions rulesOptions = OnigRegexOptions.None;
			if (!isFirstLine) rulesOptions |= OnigRegexOptions.NotBeginString;
			if (linePos != anchorPos) rulesOptions |= OnigRegexOptions.NotBeginPosition;
			var res = rule.Compile(grammar, stack.EndRule)
				.Match(lineText, linePos, rulesOptions);
			return res;
		}

		/// <summary>
		/// One frame per open rule, linked to its parent. Apart from EnterPos and AnchorPos, which
		/// Reset clears along the whole chain, frames are never changed; the With methods return a
		/// replaced frame instead.
		/// </summary>
		public sealed class StateStack
		{
			public StateStack? Parent { get; }
			public int Depth { get; }
			public AstRuleBase Rule { get; }
			public bool BeginRuleCapturedEol { get; }
			public string EndRule { get; }
			public int EnterPos { get; private set; }
			public int AnchorPos { get; private set; }
			public string Name { get; }
			public string ContentName { get; }

			public StateStack(StateStack? parent, AstRuleBase rule, int enterPos, int anchorPos, bool beginRuleCapturedEol, string endRule, string name, string contentName)
			{
				Parent = parent;
				Rule = rule;
				EnterPos = enterPos;
				AnchorPos = anchorPos;
				BeginRuleCapturedEol = beginRuleCapturedEol;
				Depth = Parent != null ? Parent.Depth + 1 : 1;
				EndRule = endRule;
				Name = name;
				ContentName = contentName;
			}

			public void Reset()
			{
				for (var current = this; current != null; current = current.Parent)
				{
					current.EnterPos = -1;
					current.AnchorPos = -1;
				}
			}

			public StateStack? Pop()
			{
				return Parent;
			}

			public StateStack Push(AstRuleBase ruleId, int enterPos, int anchorPos, bool beginRuleCapturedEol, string endRule, string name, string contentName)
			{
				return new StateStack(this, ruleId, enterPos, anchorPos, beginRuleCapturedEol, endRule, name, contentName);
			}

			public StateStack WithContentName(string contentName)
			{
				if (ContentName == contentName)
					return this;

				// Rebuilds this frame on the same parent, so it needs a parent and cannot be used
				// on the root.
				return Parent!.Push(Rule, EnterPos, AnchorPos, BeginRuleCapturedEol, EndRule, Name, contentName);
			}

			public StateStack WithEndRule(string endRule)
			{
				if (EndRule == endRule)
					return this;

				return new StateStack(Parent, Rule, EnterPos, AnchorPos, BeginRuleCapturedEol, endRule, Name, ContentName);
			}

			/// <summary>
			/// Walks down from this frame only while frames share other's enter position, and
			/// reports whether any of them runs the same rule.
			/// </summary>
			public bool ContainsRule(StateStack other)
			{
				for (var current = this; current != null && current.EnterPos == other.EnterPos; current = current.Parent)
				{
					if (current.Rule == other.Rule)
						return true;
				}

				return false;
			}
		}
	}
}
