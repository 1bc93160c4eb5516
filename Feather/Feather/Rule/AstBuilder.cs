using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Rewriting;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
	/// <summary>
	/// Builds syntax trees from code snippets, for the rewriters of quick fixes.
	/// </summary>
	internal static class AstBuilder
	{
		private static readonly Regex ms_placeholder = new Regex(@"\{([A-Za-z_][A-Za-z0-9_]*)\}");
		private const string PlaceholderPrefix = "__feather_placeholder_";

		/// <summary>
		/// The statements of the code, as a block without braces.
		/// </summary>
		public static Expression Build(string code, ResourceBase resource)
		{
			var messages = new LintMessageCollection();
			var parser = new GML.Parser.Parser(new Tokenizer(code, resource, messages, null), messages);
			ScriptExpression script = parser.ParseScript();
			return new BlockExpression(script.Token, script.Expressions);
		}

		/// <summary>
		/// The code of the template with each {Name} standing for an expression: the one of that name in
		/// the replacements, else the property of that name of the given expression (e.g. {Left}, {Body}).
		/// </summary>
		public static Expression BuildFrom(string template, Expression expression, Dictionary<string, Expression> replacements = null)
		{
			var values = new Dictionary<string, Expression>();
			string code = ms_placeholder.Replace(template, match =>
			{
				string name = match.Groups[1].Value;
				Expression value = null;
				if (replacements == null || !replacements.TryGetValue(name, out value))
					value = expression?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(expression) as Expression;
				if (value == null)
					return match.Value;
				values[PlaceholderPrefix + name] = value;
				return PlaceholderPrefix + name;
			});

			Expression built = Build(code, expression?.Token?.Resource);
			if (built is BlockExpression block && block.Expressions.Count == 1)
				built = block.Expressions[0];
			return values.Count == 0 ? built : built.Accept(new PlaceholderRewriter(values));
		}

		/// <summary>
		/// Puts the expressions in the places of the placeholder identifiers; the placeholder's parentheses go to its expression.
		/// </summary>
		private sealed class PlaceholderRewriter : RewriteVisitor
		{
			private readonly Dictionary<string, Expression> m_values;

			public PlaceholderRewriter(Dictionary<string, Expression> values)
			{
				m_values = values;
			}

			public override Expression Visit(IdentifierExpression expression)
			{
				if (!m_values.TryGetValue(expression.Token.Value, out Expression value))
					return base.Visit(expression);
				if (value.LeftParenToken == null && expression.LeftParenToken != null)
				{
					value.LeftParenToken = expression.LeftParenToken;
					value.RightParenToken = expression.RightParenToken;
				}
				return value;
			}
		}
	}
}
