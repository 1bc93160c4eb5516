/*
 * Turns grammar rule descriptors into rule objects, one object per descriptor, and remembers them
 * in a static cache. A descriptor with Match becomes a match rule, one without Begin becomes an
 * include-only rule, and any other becomes a begin/end rule. CompilePatterns resolves each child
 * descriptor, following include references to a grammar's root rule, to another grammar found by
 * scope name, or to repository entries. It compiles each child recursively through CompileRule.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SolbeTec.TextEditor2.TextMate
{
	public static class RuleFactory
	{
		private static readonly Dictionary<TextMateGrammar.Rule, AstRuleBase> Cache = new Dictionary<TextMateGrammar.Rule, AstRuleBase>();

		public static AstRuleBase CompileRule(TextMateGrammar.Rule desc)
		{
			if (Cache.TryGetValue(desc, out var rule))
				return rule;

			if (desc.Match is not null)
			{
				var matchRule = new AstMatchRule(desc.Name!, desc.Match, desc.Captures!);
				Cache.Add(desc, matchRule);
				return matchRule;
			}

			if (desc.Begin is null)
			{
				var includeOnly = new AstIncludeOnlyRule(desc.Name!, desc.ContentName!);
				// The rule is cached before its children are compiled. A child that includes this
				// rule again, directly or through a repository, then gets the same instance
				// instead of recursing without end.
				Cache.Add(desc, includeOnly);
				includeOnly.Patterns = CompilePatterns(desc);

				return includeOnly;
			}

			var beginEndRule = new AstBeginEndRule(desc.Name!, desc.ContentName!, desc.Begin!, desc.BeginCaptures, desc.End, desc.EndCaptures, desc.ApplyEndPatternLast);
			Cache.Add(desc, beginEndRule!);
			beginEndRule.Patterns = CompilePatterns(desc);
			return beginEndRule;
		}

		private static IReadOnlyList<AstRuleBase> CompilePatterns(TextMateGrammar.Rule rootPattern)
		{
			List<AstRuleBase> result = new List<AstRuleBase>();
			if (rootPattern?.Patterns is null)
				return result;

			foreach (var sub in rootPattern.Patterns)
			{
				AstRuleBase? r = null;
				if (!String.IsNullOrEmpty(sub.Include))
				{
					// Examples: "#strings" looks up the key strings in this rule's repository and
					// then in its parents' repositories. "source.x#expr" looks up expr starting at
					// grammar source.x's root rule. "$self", "$base" or a bare scope name each
					// take a whole grammar's root rule.
					var indexOf = sub.Include.IndexOf('#');
					if (indexOf == -1)
					{
						if (sub.Include == "$self" || sub.Include == "$base")
						{
							r = CompileRule(rootPattern.Grammar.RootRule);
						}
						else
						{
							var other = TextMateGrammarManager.GetFirstViaScopeName(sub.Include);
							r = other != null ? CompileRule(other.RootRule) : null;
						}

					}
					else
					{
						string name;
						if (indexOf == 0)
						{
							name = sub.Include[1..sub.Include.Length];
							for (var grammar = rootPattern ; r == null && grammar != null; grammar = grammar.Parent)
							{
								if (grammar.Repository is not null && grammar.Repository.TryGetValue(name, out var other))
									r = CompileRule(other);
							}
						}
						else
						{
							var scope = sub.Include.Substring(0, indexOf);
							var key = sub.Include[(indexOf + 1)..sub.Include.Length];
							var other = TextMateGrammarManager.GetFirstViaScopeName(scope);

							if (other is not null)
							{
								for (var grammar = other.RootRule ; r == null && grammar != null; grammar = grammar.Parent)
								{
									if (grammar.Repository is not null && grammar.Repository.TryGetValue(key, out var other2))
										r = CompileRule(other2);
								}
							}
						}
					}
				}
				else
				{
					r = CompileRule(sub);
				}

				//Something went wrong
				if (r != null)
					result.Add(r);
			}

			// Includes that resolved to nothing were skipped, so the result can hold fewer rules
			// than the descriptor lists.
			return result;
		}
	}
}
