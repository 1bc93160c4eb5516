/*
 * Collects one line's tokens for the tokenizer. A running start index makes each emitted token
 * begin where the previous one ended, and an emit whose end is at or before that index adds
 * nothing. GetResultAndReset hands the list to the caller and starts a fresh one.
 */
using System;
using System.Collections.Generic;
namespace SolbeTec.TextEditor2.TextMate
{
	public partial class TextMateGrammarTokenizer
	{
		sealed class TokenCollection
		{
			int startIndex;
			TmTokenLine tokens;

			public TokenCollection()
			{
				tokens = new TmTokenLine();
				startIndex = 0;
			}

			public TmTokenLine GetResultAndReset(StateStack stack, int lineLength, bool hasLineFeed)
			{
				if (hasLineFeed && tokens.Count > 0)
				{
					var last = tokens;
					if (last[last.Count - 1].StartIndex == lineLength)
						tokens.RemoveAt(tokens.Count - 1);
				}

				if (tokens.Count == 0)
				{
					// A line with no tokens still gets one covering it. Setting the start to -1
					// forces the emit, and the start is then set to 0, so an empty line yields
					// [0,0).
					startIndex = -1;
					EmitContentName(stack, lineLength);
					var last = tokens;

					last[last.Count - 1].StartIndex = 0;
				}

				var r = tokens;
				tokens = new TmTokenLine();
				startIndex = 0;
				return r;
			}

			public void EmitContentName(StateStack stack, int endIndex)
			{
				if (stack is not null)
				{
					if (startIndex >= endIndex)
						return;

					var list = new List<string>(4);
					while (stack is not null)
					{
						// Only named rules contribute, and each name is inserted at the front, so
						// the outermost frame comes first.
						if (stack.Rule.Name is not null)
							list.Insert(0, stack.Rule.Name);

						stack = stack.Parent;
					}

					tokens.Add(new TmToken()
					{
						StartIndex = this.startIndex,
						EndIndex = endIndex,
						Scope = list
					});

					startIndex = endIndex;
				}
				else
				{
					throw new ArgumentNullException(nameof(stack));
				}
			}

			public void EmitName(string rootscope, StateStack stack, int endIndex)
			{
				if (stack is not null)
				{
					if (startIndex >= endIndex)
						return;

					List<string> list = new List<string>(4);
					// The capture name is added first and so stays last, after all rule names.
					list.Add(rootscope);
					while (stack is not null)
					{
						if (stack.Rule.Name is not null)
							list.Insert(0, stack.Rule.Name);

						stack = stack.Parent;
					}

					tokens.Add(new TmToken()
					{
						StartIndex = this.startIndex,
						EndIndex = endIndex,
						Scope = list,
					});

					startIndex = endIndex;
				}
				else
				{
					throw new ArgumentNullException(nameof(stack));
				}
			}
		}
	}
}
