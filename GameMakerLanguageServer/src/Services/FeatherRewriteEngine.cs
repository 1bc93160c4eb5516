/*
 * Runs a RewriteVisitor over the script text of project contexts and either writes the reprinted
 * result back into each document or turns it into a language-server workspace edit. Each pass
 * tokenizes and parses the document's current contents and lets the visitor transform the tree.
 * The tree is reprinted only when the visitor reports a change and the new text differs from the
 * old. The static blockApply flag keeps project-wide passes from overlapping: while ApplyToAll or
 * GenerateWorkspaceEdit runs, further calls to either return at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GameMakerLanguageServer.Utility;
using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Utility;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace GameMakerLanguageServer.Services;

public sealed class FeatherRewriteEngine : IFeatherRewriteEngine {
    /// <summary>
    /// Static, so it is shared by every instance; finally blocks clear it, so an exception cannot
    /// leave it set.
    /// </summary>
    private static bool blockApply = false;
    public void ApplyToAll(RewriteVisitor visitor, bool notifyUser = true) {
        if (visitor == null) throw new ArgumentNullException(nameof(visitor));
        if (FeatherRuntime.Project == null || blockApply) return;
        blockApply = true;
        // Progress is a fraction of all contexts, counting those skipped for owning no script;
        // with 40 contexts, index 10 reports 0.25.
        SetAnalysisProgress(0);
        try {
            var contexts = FeatherRuntime.Project.Contexts.ToList();
            for (var i = 0; i < contexts.Count; i++) {
                var ctx = contexts[i];
                if (!ctx.OwnsScript) continue;
                SetAnalysisProgress(i / (float)contexts.Count);
                // reparse is false so contexts are not queued one by one; a single mandatory
                // project parse follows the loop instead.
                ApplyTo(ctx, visitor, notifyUser, false);
            }
        }
        finally {
            SetAnalysisProgress(1);
            blockApply = false;
        }
        
        // Reached only when no exception escaped the loop, after blockApply has been cleared.
        FileCache.ProcessContentToSave();
        FeatherRuntime.ParseProject(true);
    }

    public bool ApplyTo(ResourceContext context, RewriteVisitor visitor, bool notifyUser = true, bool reparse = true) {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (visitor == null) throw new ArgumentNullException(nameof(visitor));
        if (FeatherRuntime.Project == null) return false;
        
        // The collected lint messages are not passed on here; success is false only when parsing
        // or rewriting threw.
        var success = ApplyTo(context, visitor, out var messages);
        
        // Saved content is flushed before the context is queued for reparsing, so the parser reads
        // the rewritten text.
        if (reparse) {
            FileCache.ProcessContentToSave();
            FeatherRuntime.ParseContext(context);
        }
        
        return success;
    }

    /// <summary>
    /// Unlike ApplyToAll, this leaves documents untouched and diffs each changed document's old and
    /// new text into a WorkspaceEdit for the client to apply. It returns null when no project is
    /// loaded, when a pass is already running, or when any context fails, dropping the edits
    /// gathered so far.
    /// </summary>
    public object GenerateWorkspaceEdit(RewriteVisitor visitor, bool notifyUser = true) {
        if (visitor == null) throw new ArgumentNullException(nameof(visitor));
        if (FeatherRuntime.Project == null || blockApply) return null;

        var documentChanges = new List<WorkspaceEditDocumentChange>();
        var textEdits = new Dictionary<DocumentUri, IEnumerable<TextEdit>>();
        blockApply = true;
        try {
            var contexts = FeatherRuntime.Project.Contexts.ToList();
            for (var i = 0; i < contexts.Count; i++) {
                var context = contexts[i];
                if (!context.OwnsScript) continue;
                
                var messages = new LintMessageCollection();
                while (context != null && !context.OwnsScript) {
                    context = context.ParentContext;
                }
                if (context == null || !context.OwnsScript) continue;
                
                var doc = DocumentHandler.ResolveFor(context);
                if (doc == null) continue;

                try {
                    var oldContent = doc.GetContents();
                    var l = new Tokenizer(oldContent, doc.Resource, messages, null);
                    var p = new Parser(l, messages);
                    var s = p.ParseScript();
                    visitor.CurrentContext = context;
                    var a = s.Accept(visitor);
                    if (!visitor.DidModifyAst) continue;

                    var newContent = ReprintBuilder.Build(a);
                    if (oldContent == newContent) continue;

                    var textDiff = TextDiff.GenerateWorkspaceEdit(doc.Path, newContent, oldContent);
                    if (textDiff.Changes != null) {
                        foreach (var change in textDiff.Changes) {
                            // A later edit set for the same document URI replaces an earlier one
                            // rather than merging with it.
                            textEdits[change.Key] = change.Value;
                        }
                    }
                    if (textDiff.DocumentChanges != null) documentChanges.AddRange(textDiff.DocumentChanges);
                }
                catch (FatalParserException e) {
                    messages.Add(LintType.Error, e.Token, "GM1100", e.Message);
                    return null;
                }
                catch (Exception e) {
                    Log.Write(eLog.Default, ExceptionUtility.GenerateExceptionBlock(e));
                    Debugger.Break();
                    return null;
                }
            }
        }
        finally {
            blockApply = false;
        }
        
        return new WorkspaceEdit
        {
            Changes = textEdits, 
            DocumentChanges = documentChanges
        };
    }

    /// <summary>
    /// Walks up ParentContext to the context that owns its script, since only that one resolves to
    /// a document. Returns true when there is nothing to rewrite (no owner, no document, no change)
    /// and false only when an exception is caught.
    /// </summary>
    private static bool ApplyTo(ResourceContext context, RewriteVisitor visitor, out LintMessageCollection messages) {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (visitor == null) throw new ArgumentNullException(nameof(visitor));
        messages = new();

        while (context != null && !context.OwnsScript) {
            context = context.ParentContext;
        }
        if (context == null || !context.OwnsScript) return true;
        
        var doc = DocumentHandler.ResolveFor(context);
        if (doc == null) return true;
        
        try {
            var oldContent = doc.GetContents();
            var l = new Tokenizer(oldContent, doc.Resource, messages, null);
            var p = new Parser(l, messages);
            var s = p.ParseScript();
            visitor.CurrentContext = context;
            var a = s.Accept(visitor);
            if (!visitor.DidModifyAst) return true;

            var newContent = ReprintBuilder.Build(a);
            // Identical reprinted text leaves the document untouched even though the visitor
            // flagged a modification.
            if (oldContent == newContent) return true;

            doc.SetContents(newContent);
        }
        catch (FatalParserException e) {
            // The fatal parse error is recorded as GM1100 in the local message collection.
            messages.Add(LintType.Error, e.Token, "GM1100", e.Message);
            return false;
        }
        catch (Exception e) {
            Log.Write(eLog.Default, ExceptionUtility.GenerateExceptionBlock(e));
            Debugger.Break();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Values at or above 1 are clamped to exactly 1 and reported under the Feather_ApplyRewrite
    /// title key.
    /// </summary>
    private static void SetAnalysisProgress(float progress) {
        if (progress >= 1) {
            FeatherRuntime.SetAnalysisProgress(1, "Feather_ApplyRewrite");
        } else {
            FeatherRuntime.SetAnalysisProgress(progress, "Feather_ApplyRewrite");
        }
    }
}
