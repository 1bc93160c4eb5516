using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.TextEditor2.TextMate;

/// <summary>
/// One segment of a dotted scope name ("keyword.control" is keyword -> control). Each node holds the
/// rule for its scope without parent selectors, the rules that carry parent selectors, and its
/// children.
/// </summary>
public sealed class ThemeTrieElement
{
	readonly ThemeTrieElementRule m_mainRule;
	readonly List<ThemeTrieElementRule> m_rulesWithParentScopes;
	readonly Dictionary<string, ThemeTrieElement> m_children;

	public ThemeTrieElement(ThemeTrieElementRule mainRule, List<ThemeTrieElementRule> rulesWithParentScopes, Dictionary<string, ThemeTrieElement> children)
	{
		m_mainRule = mainRule;
		m_rulesWithParentScopes = rulesWithParentScopes ?? new List<ThemeTrieElementRule>();
		m_children = children ?? new Dictionary<string, ThemeTrieElement>();
	}

	/// <summary>
	/// The rules for the deepest node the scope reaches, those with more parent selectors first,
	/// ending with the node's main rule.
	/// </summary>
	public IReadOnlyList<ThemeTrieElementRule> Match(string scope)
	{
		if (!string.IsNullOrEmpty(scope))
		{
			int dot = scope.IndexOf('.');
			string head = dot == -1 ? scope : scope.Substring(0, dot);
			string tail = dot == -1 ? "" : scope.Substring(dot + 1);
			if (m_children.TryGetValue(head, out ThemeTrieElement child))
				return child.Match(tail);
		}
		var result = new List<ThemeTrieElementRule>(m_rulesWithParentScopes);
		result.Add(m_mainRule);
		result.Sort((a, b) => (b.ParentScopes?.Count ?? 0).CompareTo(a.ParentScopes?.Count ?? 0));
		return result;
	}

	public void Insert(int scopeDepth, string scope, IReadOnlyList<string> parentScopes, FontStyle fontStyle, Colour foreground, Colour background)
	{
		if (string.IsNullOrEmpty(scope))
		{
			DoInsertHere(scopeDepth, parentScopes, fontStyle, foreground, background);
			return;
		}
		int dot = scope.IndexOf('.');
		string head = dot == -1 ? scope : scope.Substring(0, dot);
		string tail = dot == -1 ? "" : scope.Substring(dot + 1);
		if (!m_children.TryGetValue(head, out ThemeTrieElement child))
		{
			// A new child starts from copies of this node's rules.
			var copies = new List<ThemeTrieElementRule>();
			foreach (ThemeTrieElementRule rule in m_rulesWithParentScopes)
				copies.Add(rule with { });
			child = new ThemeTrieElement(m_mainRule with { }, copies, null);
			m_children.Add(head, child);
		}
		child.Insert(scopeDepth + 1, tail, parentScopes, fontStyle, foreground, background);
	}

	void DoInsertHere(int scopeDepth, IReadOnlyList<string> parentScopes, FontStyle fontStyle, Colour foreground, Colour background)
	{
		if (parentScopes == null)
		{
			m_mainRule.Overwrite(scopeDepth, fontStyle, foreground, background);
			return;
		}
		foreach (ThemeTrieElementRule rule in m_rulesWithParentScopes)
		{
			if (SameScopes(rule.ParentScopes, parentScopes))
			{
				rule.Overwrite(scopeDepth, fontStyle, foreground, background);
				return;
			}
		}
		// Unset values take the main rule's.
		if (fontStyle == FontStyle.Unset)
			fontStyle = m_mainRule.FontStyle;
		foreground ??= m_mainRule.Foreground;
		background ??= m_mainRule.Background;
		m_rulesWithParentScopes.Add(new ThemeTrieElementRule(scopeDepth, parentScopes, fontStyle, foreground, background));
	}

	static bool SameScopes(IReadOnlyList<string> a, IReadOnlyList<string> b)
	{
		if (a == null || b == null)
			return a == b;
		if (a.Count != b.Count)
			return false;
		for (int i = 0; i < a.Count; i++)
			if (a[i] != b[i])
				return false;
		return true;
	}
}
