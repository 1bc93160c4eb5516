using System;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.Utility;
using SolbeTec.Core.Utils;

namespace DalroMex.Feather.GML.Rewriting
{
	/// <summary>
	/// Applies a rewriter (a quick fix or a refactoring) to the code of the project's scripts and events:
	/// each document is parsed afresh, the rewriter builds the new tree, and the tree printed back
	/// replaces the document's text when it differs.
	/// </summary>
	public sealed class RewriteEngine : IFeatherRewriteEngine
	{
		// One pass over every context blocks any other pass until it ends.
		private static bool ms_blockApply = false;

		public void ApplyToAll(RewriteVisitor visitor, bool notifyUser = true)
		{
			if (visitor == null) throw new ArgumentNullException(nameof(visitor));
			FeatherProject project = FeatherRuntime.Project;
			if (project == null || ms_blockApply) return;

			ms_blockApply = true;
			try
			{
				foreach (ResourceContext context in project.Contexts.ToList())
				{
					if (!context.OwnsScript) continue;
					// Saved content is flushed and the whole project reparsed once, after the loop.
					ApplyTo(context, visitor, notifyUser, false);
				}
			}
			finally
			{
				ms_blockApply = false;
			}

			FileCache.ProcessContentToSave();
			FeatherRuntime.ParseProject(true);
		}

		public bool ApplyTo(ResourceContext context, RewriteVisitor visitor, bool notifyUser = true, bool reparse = true)
		{
			if (context == null) throw new ArgumentNullException(nameof(context));
			if (visitor == null) throw new ArgumentNullException(nameof(visitor));
			if (FeatherRuntime.Project == null) return false;

			var messages = new LintMessageCollection();
			bool success = Rewrite(context, visitor, messages);
			// The user is shown why the code could not be rewritten.
			if (!success && notifyUser)
				GUI.UiDispatcher.Enqueue(delegate { GUI.Windows.RewriteFailedWindow.Show(messages, null); });

			// Queued content is saved before reparsing, so the parse reads the rewritten text.
			if (reparse)
			{
				FileCache.ProcessContentToSave();
				FeatherRuntime.ParseContext(context);
			}
			return success;
		}

		/// <summary>
		/// The IDE writes each rewrite through its documents; a workspace edit is only the language server's.
		/// </summary>
		public object GenerateWorkspaceEdit(RewriteVisitor visitor, bool notifyUser = true) => throw new NotSupportedException();

		private static bool Rewrite(ResourceContext context, RewriteVisitor visitor, LintMessageCollection messages)
		{
			// Only the context that owns the script has a document to rewrite.
			while (context != null && !context.OwnsScript)
				context = context.ParentContext;
			if (context == null) return true;

			DocumentHandler doc = DocumentHandler.ResolveFor(context);
			if (doc == null) return true;

			try
			{
				string oldContent = doc.GetContents();
				var tokenizer = new Tokenizer(oldContent, doc.Resource, messages, null);
				var parser = new Parser.Parser(tokenizer, messages);
				var script = parser.ParseScript();
				visitor.CurrentContext = context;
				var rewritten = script.Accept(visitor);
				if (!visitor.DidModifyAst) return true;

				string newContent = ReprintBuilder.Build(rewritten);
				if (newContent != oldContent)
					doc.SetContents(newContent);
			}
			catch (FatalParserException e)
			{
				messages.Add(LintType.Error, e.Token, "GM1100", e.Message);
				return false;
			}
			catch (Exception e)
			{
				Log.Write(eLog.Verbose, ExceptionUtility.GenerateExceptionBlock(e));
				return false;
			}
			return true;
		}
	}
}
