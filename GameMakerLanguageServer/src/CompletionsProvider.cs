/*
 * Turns a cursor position in GML source into completion items for the language client. The line
 * text before the cursor is split into a candidate (the partial word being typed) and a context
 * (the dotted expression ending there), and both are handed to the completion driver. The driver's
 * items are then mapped onto protocol kinds, labels and details. The driver's cache is refreshed
 * whenever the language spec raises its change event.
 */
using System;
using System.Collections.Generic;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using DalroMex.Feather.GML;
using DalroMex.Feather.GUI.Intellisense;
using SolbeTec.Resources;
using System.Text.RegularExpressions;
using System.Linq;

namespace GameMakerLanguageServer
{
	public sealed class CompletionsProvider
	{
		private readonly CodeCompletionDriver driver;
		private readonly ClientConfiguration clientConfig;

		// this one is the one that matches the end of the identifier the most
		private Regex CandidateRegex = new(@"\w+", RegexOptions.Compiled); 

		// this one is the one that will match the largest possible string used to find the type to complete
		private Regex ContextRegex = new(@"[\w\.]+", RegexOptions.Compiled); 

		public CompletionsProvider(ClientConfiguration clientConfig)
		{
			this.clientConfig = clientConfig ?? throw new ArgumentNullException(nameof(clientConfig));

			driver = new CodeCompletionDriver
			{
				CurrentLocale = clientConfig.Locale
			};

			// Keeps the driver's cached spec data in step with spec changes.
			LanguageSpec.OnSpecChanged += (s, e) => driver.RefreshLanguageSpecCache();
		}

		// holds (context, candidate)
		record struct CompletionArgs(string Context, string Candidate);

		/// <summary>
		/// Subtracts 1 from line and column, then reverses the line text up to the cursor, so each
		/// regex's leftmost match, accepted only when Index == 0, ends at the cursor. For example,
		/// "a = player.hea" at column 15 gives candidate "hea" and context "player.". For "a = " at
		/// column 5 neither match starts at 0, so the candidate is empty and the context is the
		/// whole prefix. Both parts are empty when the line or column is out of bounds.
		/// </summary>
		private CompletionArgs GetCompletionArgs(string source, int line, int column)
		{
			var offset = DocumentBuffer.GetLineBounds(source, line - 1);

			if (offset is SourceRange range)
			{
				if (range.OffsetInto(column - 1) is var end2 && end2.HasValue)
				{
					var fragment = source[range.Start..end2.Value].ReverseString();
					var candidate = "";

					var match = CandidateRegex.Match(fragment);
					if (match.Success && match.Index == 0)
					{
						candidate = match.Value.ReverseString();
						fragment = fragment[candidate.Length..];
					}

					var match1 = ContextRegex.Match(fragment);
					var context = match1.Success && match1.Index == 0 ? match1.Value.ReverseString() : fragment.ReverseString();

					return new(context, candidate);
				}
			}

			return new("", "");
		}

		public List<CompletionItem> RequestCodeCompletions(ResourceBase resource, string source, int line, int column)
		{
			var (context, candidate) = GetCompletionArgs(source, line, column);

			var cachedItems = driver.RequestCodeCompletions(resource, candidate, context, line, column);
			// A null driver result yields an empty list rather than null.
			if (cachedItems is not null) 
			{
				return cachedItems
					.Select(ConvertToCodeCompItem)
					.ToList();
			}

			return new();
		}

		/// <summary>
		/// Unlisted kinds fall back to Text. The name is cut at its first '(' so the label and
		/// insert text are the bare name, and the argument part is appended to the detail. For
		/// example, "f(a,b)" of FunctionHelper kind gives label "f" and detail "constructor(a,b)".
		/// </summary>
		private static CompletionItem ConvertToCodeCompItem(FeatherCompletionItem item)
		{
			CompletionItemKind k;
			switch (item.Kind)
			{
				case FeatherCompletionItemKind.FunctionMember:
				case FeatherCompletionItemKind.FunctionHelper:
					k = CompletionItemKind.Function;
					break;
				case FeatherCompletionItemKind.EventMember:
					k = CompletionItemKind.Field;
					break;
				case FeatherCompletionItemKind.LocalVariable:
				case FeatherCompletionItemKind.EditorConstant:
					k = CompletionItemKind.Variable;
					break;
				case FeatherCompletionItemKind.Type:
					k = CompletionItemKind.Enum;
					break;
				case FeatherCompletionItemKind.TypeConstant:
					k = CompletionItemKind.EnumMember;
					break;
				case FeatherCompletionItemKind.Keyword:
					k = CompletionItemKind.Keyword;
					break;
				case FeatherCompletionItemKind.Constant:
					k = CompletionItemKind.Constant;
					break;
				case FeatherCompletionItemKind.EditorAsset:
					k = CompletionItemKind.Reference;
					break;
				case FeatherCompletionItemKind.Macro:
					k = CompletionItemKind.Snippet;
					break;
				default:
					k = CompletionItemKind.Text;
					break;
			}

			var n = item.Name;

			string? args = null;
			if (n.IndexOf('(') is int o && o != -1)
			{
				args = n[o..];
				n = n[..o];
			}

			var resolvedType = item.Type.ToString();
			if (item.Kind == FeatherCompletionItemKind.FunctionHelper)
			{
				resolvedType = "constructor";
			}

			if (args != null)
			{
				resolvedType += args;
			}

			return new CompletionItem()
			{
				Label = n,
				Kind = k,
				Detail = resolvedType,
				InsertText = n
			};
		}

		public void InformSelectedItem(ResourceBase doc, string item)
		{
			driver.InformSelectedItem(doc, item);
		}

		private bool IsAllowedForCodeCompletion(IGMLHideableItem member)
		{
			if (member.Deprecated) 
			{
				return false;
			}

			return clientConfig.IsFeatureEnabled(member.FeatureFlag);
		}
	}
}
