namespace DalroMex.Feather
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using SolbeTec.Core.Utils;
  using SolbeTec.GUI.Gadgets;
  using SolbeTec.Resources;

  using DalroMex.Feather.Config;
  using DalroMex.Feather.GML.Lexer;
  using DalroMex.Feather.GML.Parser;
  using DalroMex.Feather.GML.Parser.Expressions;
  using DalroMex.Feather.GML.Parser.Visitors;
  using DalroMex.Feather.GUI.Gutter;
  using DalroMex.Feather.Rule.Compiler;
  using DalroMex.Feather.Rule.Feather;
  using DalroMex.Feather.Utility;
  using DalroMex.Feather.GUI.Windows;

  /// <summary>
  /// Represents the script context for messages.
  /// Container: GMS items that can hold code. FeatherProject <-> Context is a 1-to-1 relationship.
  /// Contents:
  /// - Type: The type of code in <see cref="Container"/>.
  /// - Name: Code identifier, which is the name of the container most times.
  /// - RootExpression: The expression tree (and runtime cache).
  /// - Messages: The list of output <see cref="LintMessage"/>s. These are used by <see cref="LintMessageModule.Instance"/> to display data.
  /// </summary>
  public sealed class ResourceContext
  {
    // WARNING: Warning: Do not serialize the underlying AST. Re-parse each time. 
    // That being said, we do cache it between results.
    private string scriptHash;
    private int macrosHash;
    private Expression rootExpression;

    private readonly LintMessageCollection astMessages;

    /// <summary>
    /// Tracks the parse hash for something. Between a lot of pickles. God I need a rest.
    /// </summary>
    private int parsedHash;

    /// <summary>
    /// Gets the context project.
    /// </summary>
    public FeatherProject Project { get; }

    /// <summary>
    /// Gets the context type.
    /// </summary>
    public ContextType Type { get; }

    /// <summary>
    /// Gets the context name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the resource that implements the script.
    /// </summary>
    public ResourceBase Container { get; }

    /// <summary>
    /// Gets a reference to the parent context, or <c>null</c> if this is a root context.
    /// </summary>
    public ResourceContext ParentContext { get; private set; }

    internal void HACK_SetParentContext(ResourceContext context)
    {
      this.ParentContext = context;
    }

    /// <summary>
    /// Resolves the correct calling <see cref="ResourceContext"/> for the current context, or <c>null</c> if this context has no parent context.
    /// </summary>
    public ResourceContext CallingContext
    {
      get
      {
        // Need to check this to prevent accidentally setting calling context to current context.
        if (ParentContext == null)
          return null;

        for (ResourceContext context = this; context != null; context = context.ParentContext)
        {
          // Only functions can have calling context.
          if (context.Type != ContextType.Function) break;

          // Try to find //@Context for a resource level function.
          string callingContextName = context.Meta.Documentation.Context;

          // Without a //@Context tag, a caller is inferred only when the function has exactly one
          // recorded parent; several parents leave it unresolved.
          if (callingContextName == null && Project.FunctionParentContexts.TryGetValue(context.Name, out HashSet<string> callingContext) && callingContext.Count == 1)
            callingContextName = callingContext.First();

          if (callingContextName != null)
          {
            // Functions are searched before objects when a name matches both.
            if (Project.Contexts.TryGetFunction(callingContextName, out ResourceContext found) || Project.Contexts.TryGetObject(callingContextName, out found))
            {
              return found;
            }

          }
        }
        return null;
      }
    }

    /// <summary>
    /// Gets a <see cref="LintMessageCollection"/> of messages. This can contains both syntax and compiler warnings, errors and suggestions.
    /// </summary>
    public LintMessageCollection Messages { get; }

    /// <summary>
    /// Gets a list of actions that can be performed to fix the current context.
    /// </summary>
    public List<QuickFixAction> QuickFixes { get; }

    /// <summary>
    /// Stores information necessary for rendering symbols and performing static analysis.
    /// </summary>
    /// <remarks>
    /// Not all context types store metadata.
    /// Use <see cref="ContextMetadata.Enabled"/>
    /// </remarks>
    public ContextMetadata Meta { get; }

    /// <summary>
    /// Determines if the Context points to a Script. 
    /// </summary>
    public bool OwnsScript => Type != ContextType.Function && Type != ContextType.Object && Type != ContextType.Struct && Type != ContextType.Enum;

    private string ScriptContents
    {
      get
      {
        // Null means the context has no text to parse, unlike the empty string returned when no
        // document handler exists. An empty string still parses as an empty script.
        if (!this.OwnsScript) return null;

        DocumentHandler handler = DocumentHandler.ResolveFor(this.Container);
        if (handler == null) return "";

        return handler.GetContents();
      }
    }

    /// <summary>
    /// Retrieves the expression tree for the current script context. Any parsing or syntax errors for the script will be added to <see cref="Messages"/>.
    /// </summary>
    public Expression RootExpression
    {
      get
      {
        // Need to check eligibility.
        string contents = this.ScriptContents;
        // Non-script contexts (functions, objects, structs, enums) have no text of their own. They
        // return whatever tree was assigned, possibly null.
        if (contents == null)
        {
          // We can only return what we have.
          return rootExpression;
        }

        // Partial caching between variations of the context.
        // Autocompletions / documentation drop-downs essentially "corrupt" the GML until the user actually types it in.
        string shash = contents;
        int mhash = GetMacrosHashCode();
        // The cache key is the contents string instance itself, compared by reference. A freshly
        // fetched string with identical text still counts as changed and causes a reparse. A
        // change in the macro count or version also forces one.
        if (this.rootExpression == null || !ReferenceEquals(this.scriptHash, shash) || this.macrosHash != mhash)
        {
          this.scriptHash = shash;
          this.macrosHash = mhash;

          // Clear and re-cache.
          this.astMessages.Clear();

          Parser parser = new Parser(new GML.Lexer.Tokenizer(contents, this.Container, this.astMessages, this.Project.Macros), this.astMessages);
          this.rootExpression = parser.ParseScript();
        }
        return this.rootExpression;
      }
      set
      {
        rootExpression = value;
        // Marks the context dirty so a later Parse re-runs even though the tree did not come from
        // text.
        parsedHash = 1;
      }
    }

    /// <summary>
    /// 0 means reset by SetDirty or last parsed with no source; 1 means a tree was assigned
    /// directly. Any other value is a content hash from Parse.
    /// </summary>
    public bool IsDirty => this.parsedHash == 0 || this.parsedHash == 1;

    private int GetMacrosHashCode()
    {
      // Evaluates as (Count * 397 * 397) ^ MacrosVersion. For 2 macros at version 3 that is 315218
      // ^ 3 = 315217. Adding a macro or bumping the version changes it.
      return this.Project.Macros.Count * 397 * 397 ^ this.Project.MacrosVersion;
    }

    public ResourceContext(ContextType type, ResourceBase container, FeatherProject project, string name = null)
    {
      Type = type;
      Container = container;
      Project = project;
      Name = name ?? ResourceContext.GetResourceBaseName(Container);
      Messages = new LintMessageCollection();
      QuickFixes = new List<QuickFixAction>();
      Meta = new ContextMetadata(this);
      astMessages = new LintMessageCollection();
    }

    public ResourceContext(ContextType type, ResourceContext parent, ResourceBase container, FeatherProject project, string name = null)
    {
      Type = type;
      ParentContext = parent;
      Container = container;
      Project = project;
      Name = name ?? ResourceContext.GetResourceBaseName(Container);
      Messages = new LintMessageCollection();
      QuickFixes = new List<QuickFixAction>();
      Meta = new ContextMetadata(this);
      astMessages = new LintMessageCollection();
    }

    public ResourceContext(FunctionExpression expression, ResourceContext parent, ResourceBase container, FeatherProject project, string name)
    {
      Type = ContextType.Function;
      ParentContext = parent;
      Container = container;
      Project = project;
      Name = name;
      
      Messages = new LintMessageCollection();
      QuickFixes = new List<QuickFixAction>();
      Meta = new ContextMetadata(this);
      astMessages = new LintMessageCollection();

      this.rootExpression = expression;
      // A function context starts dirty with its tree preassigned, so its first Parse is not
      // skipped.
      this.parsedHash = 1;
    }

    private static string GetResourceBaseName(ResourceBase resource)
    {
      if (resource is null) throw new ArgumentNullException(nameof(resource));

      string name;
      // Moment contexts are named "<parent name> : <moment>".
      if (resource.parent is GMMoment moment)
      {
        name = moment.parent.name;
        name += " : ";
        name += moment.moment.ToString();
      }
      else if (resource is GMEvent evt)
      {
        name = resource.parent.name;
        name += " : ";

        string shortNameResource = EventNames.GetShortName(evt, out string path, out string eventNumberName);
        // The event's localized short name can contain a placeholder for the event number; a
        // missing number formats as empty.
        string message = string.Format((string.IsNullOrEmpty(path) ? "" : Language.GetString(path) + " ") + Language.GetString(shortNameResource), eventNumberName ?? string.Empty);
        name += message;
      }
      else if (resource is GMRInstance instance)
      {
        name = instance.OwnerRoom.name;
        name += " : ";
        name += instance.name;
      }
      else
      {
        name = resource.name;
      }
      return name;
    }

    /// <summary>
    /// The name token of a function context's declaration.
    /// </summary>
    public Token DeclarationToken => (this.rootExpression as FunctionExpression)?.Identifier;

    /// <summary>
    /// The dotted identifier path at a line and column of the script (both from 0), the character before it
    /// and the column it starts at.
    /// </summary>
    public void GetExpressionAtPosition(int line, int column, out string expression, out char lastChar, out int offset)
    {
      string[] lines = (this.ScriptContents ?? "").Split('\n');
      string text = line >= 0 && line < lines.Length ? lines[line].TrimEnd('\r') : "";
      column = Math.Clamp(column, 0, text.Length);
      int start = column;
      while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_' || text[start - 1] == '.'))
        start--;
      // A colour constant keeps its '#'.
      if (start > 0 && text[start - 1] == '#')
        start--;
      int end = column;
      while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
        end++;
      expression = text.Substring(start, end - start);
      lastChar = start > 0 ? text[start - 1] : '\0';
      offset = start;
    }

    public void Parse(bool mandatory)
    {
      try
      {
        // Check if we even have anything to parse. (copied from messages below).
        string source = this.ScriptContents;
        if (source == null)
        {
          // With no source, a non-mandatory parse is skipped only if the previous state was
          // already 0. Otherwise it marks 0 and analyses the stored tree.
          if (!mandatory && parsedHash == 0)
            return;
          this.parsedHash = 0;
        }
        else
        {
          int hash = source.GetHashCode();
          // Non-mandatory parses are skipped when the text hashes the same as the last parse. A
          // hash collision would also skip.
          if (!mandatory && this.parsedHash == hash)
            return; // Parse if we are mandatory or if the content hash changed (compares with itself).

          // HACK: Fixes caching issues between clears and FunctionExpression.
          this.parsedHash = hash;
        }

        Expression current = this.RootExpression;
        // Returning here leaves Messages and QuickFixes as they were and skips the refresh below.
        if (current == null) return; // Not much we can do with no AST. Syntax errors are automatically added by the property.

        // Reset the context here.
        FeatherRuntime.HACK_MessageHighlighter_ResetCursorTracking(this);
        this.QuickFixes.Clear();

        // Re-add cached syntax messages.
        this.Messages.Clear();
        // Syntax messages go in first, so they precede everything the visitors raise.
        this.Messages.AddRange(astMessages);

        // Clear any pre-existing state.
        this.Meta.Reset();

        // Pre-visitors, caching etc.
        LintMessageDirectiveVisitor directiveVisitor = new LintMessageDirectiveVisitor(this);
        // Directives must be registered before the compilers and rule visitors run, because
        // suppression is decided when each message is added.
        current.Accept(directiveVisitor);

        GmlCompilerTopLevel top = new GmlCompilerTopLevel(this);
        current.Accept(top);

        GmlCompiler gmlCompiler = new GmlCompiler(this);
        // The top-level pass runs first; the full compiler and the cached rule visitors follow in
        // this order.
        current.Accept<GmlType>(gmlCompiler);

        var yielded = VisitorsCache.YieldVisitorsFor(this);
        for (int i = 0; i < yielded.Count; i++)
          current.Accept(yielded[i]);
      }
      catch (FatalParserException fpe)
      {
        this.Messages.Add(LintType.Error, fpe.Token, "GM1100", fpe.Message);
      }
      // Runs after both a normal parse and a fatal parser error, but not after the early return
      // above.
      FeatherRuntime.HACK_LintMessageModule_Refresh(false);
      // A function's messages are shown with the script (or event) that holds it.
      ResourceContext owner = this;
      while (!owner.OwnsScript && owner.ParentContext != null)
        owner = owner.ParentContext;
      this.Project.RaiseContextParsed(owner);
    }

    [System.Diagnostics.DebuggerStepperBoundary]
    public T Visit<T>(IExpressionVisitor<T> visitor)
    {
      try
      {
        Expression expression = RootExpression;
        if (expression != null)
          return expression.Accept(visitor);
      }
      catch (FatalParserException fpe)
      {
        this.Messages.Add(LintType.Error, fpe.Token, "GM1100", fpe.Message);
      }
      catch (Exception e)
      {
        Log.Write(eLog.Verbose, ExceptionUtility.GenerateExceptionBlock(e));
        // Non-parser exceptions are logged and break into an attached debugger, then default(T) is
        // returned.
        System.Diagnostics.Debugger.Break();
      }
      return default;
    }

    public void SetDirty()
    {
      // Clearing scriptHash and macrosHash guarantees both Parse and RootExpression rebuild next
      // time.
      this.parsedHash = 0;
      scriptHash = null;
      macrosHash = 0;
    }

    #region Raise Messages

    /// <summary>
    /// Raises a lint message to be rendered in the Lint Results panel. Requires a valid lint code.
    /// </summary>
    public void RaiseLintMessage(Token startToken, Token endToken, string code, params object[] args)
    {
      if (code == null) throw new ArgumentNullException(nameof(code));
      LintMessageMetadata template = FeatherRuntime.Settings.LintRule.Get(code);
      // Quick fixes are offered only when the message survived suppression.
      if (Messages.Add(template.Type, startToken, endToken, code, string.Format(template.Message, args)))
        DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, endToken, template);
    }

    /// <summary>
    /// Raises a lint message to be rendered in the Lint Results panel. Requires a valid lint code.
    /// </summary>
    public void RaiseLintMessage(Token startToken, Token endToken, string code)
    {
      if (code == null) throw new ArgumentNullException(nameof(code));
      LintMessageMetadata template = FeatherRuntime.Settings.LintRule.Get(code);
      if (Messages.Add(template.Type, startToken, endToken, code, template.Message))
        DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, endToken, template);
    }

    /// <summary>
    /// Raises a lint message to be rendered in the Lint Results panel. Requires a valid lint code.
    /// </summary>
    public void RaiseLintMessage(Token startToken, Token endToken, string code, object arg0)
    {
      if (code == null) throw new ArgumentNullException(nameof(code));
      LintMessageMetadata template = FeatherRuntime.Settings.LintRule.Get(code);
      if (Messages.Add(template.Type, startToken, endToken, code, string.Format(template.Message, arg0)))
        DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, endToken, template);
    }

    /// <summary>
    /// Raises a lint message to be rendered in the Lint Results panel. Requires a valid lint code.
    /// </summary>
    public void RaiseLintMessage(Token startToken, Token endToken, string code, object arg0, object arg1)
    {
      if (code == null) throw new ArgumentNullException(nameof(code));
      LintMessageMetadata template = FeatherRuntime.Settings.LintRule.Get(code);
      if (Messages.Add(template.Type, startToken, endToken, code, string.Format(template.Message, arg0, arg1)))
        DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, endToken, template);
    }

    /// <summary>
    /// Raises a lint message to be rendered in the Lint Results panel. Requires a valid lint code.
    /// </summary>
    public void RaiseLintMessage(Token startToken, string code, params object[] args)
    {
      // The end token is null here. Messages get a null end token, and quick-fix ranges then fall
      // back to the start token.
      RaiseLintMessage(startToken, null, code, args);
    }

    /// <summary>
    /// Raises a lint message to be rendered in the Lint Results panel. Requires a valid lint code.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void RaiseLintMessage(Token token, string code)
    {
      RaiseLintMessage(token, null, code);
    }

    /// <summary>
    /// Raises a lint message to be rendered in the Lint Results panel. Requires a valid lint code.
    /// </summary>
    public void RaiseLintMessage(Token startToken, string code, object arg0)
    {
      if (code == null) throw new ArgumentNullException(nameof(code));
      LintMessageMetadata template = FeatherRuntime.Settings.LintRule.Get(code);
      if (Messages.Add(template.Type, startToken, null, code, string.Format(template.Message, arg0)))
        DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, null, template);
    }

    /// <summary>
    /// Raises a lint message to be rendered in the Lint Results panel. Requires a valid lint code.
    /// </summary>
    public void RaiseLintMessage(Token startToken, string code, object arg0, object arg1)
    {
      if (code == null) throw new ArgumentNullException(nameof(code));
      LintMessageMetadata template = FeatherRuntime.Settings.LintRule.Get(code);
      if (Messages.Add(template.Type, startToken, null, code, string.Format(template.Message, arg0, arg1)))
        DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, null, template);
    }

    /// <summary>
    /// This will tell the lint results to raise a context action menu later.
    /// WARNING: Do not use unless you know what you are doing - consider the API unstable. 
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void RaiseQuickFix(Token token, int columnStart, int columnEnd, string message, ButtonClick action, string group = "10_Ungrouped")
    {
      if (token == null) throw new ArgumentNullException(nameof(token));
      // Token lines are 1-based; quick fixes take a 0-based line.
      this.QuickFixes.Add(new QuickFixAction(token.Resource, token.Line - 1, columnStart, columnEnd, message, action, group));
    }

    /// <summary>
    /// This will tell the lint results to raise a context action menu later.
    /// WARNING: Do not use unless you know what you are doing - consider the API unstable. 
    /// </summary>
    public void RaiseQuickFix(Token token, string name, ButtonClick method, string group = "10_Ungrouped")
    {
      if (token == null) throw new ArgumentNullException(nameof(token));
      // A null value counts as length 1, and an empty one is raised to 1, so the range is never
      // empty. A token at column 5 with value "foo" gives columns 4 to 7.
      int length = token.Value?.Length ?? 1;
      length = Math.Max(length, 1);
      this.RaiseQuickFix(token, token.Column - 1, (token.Column + length) - 1, name, method, group);
    }

    /// <summary>
    /// This will tell the lint results to raise a context action menu later.
    /// WARNING: Do not use unless you know what you are doing - consider the API unstable. 
    /// </summary>
    public void RaiseQuickFix(Token startToken, Token endToken, string message, ButtonClick action, string group = "10_Ungrouped")
    {
      if (startToken == null) throw new ArgumentNullException(nameof(startToken));
      // A missing end token makes the range span just the start token.
      if (endToken == null) endToken = startToken;
      int length = endToken.Value?.Length ?? 1;
      length = Math.Max(length, 1);
      // The range runs from the start token's first column to the end of the end token, both
      // converted to 0-based.
      this.RaiseQuickFix(startToken, startToken.Column - 1, (endToken.Column + length) - 1, message, action, group);
    }

    #endregion

    public override string ToString()
    {
      string path, args;
      // Event containers get their short event name appended; a null container shows "(null)".
      return $"[{Type}] {Name}{(!(Container is GMEvent gmEvent) ? "" : " : " + EventNames.GetShortName(gmEvent, out path, out args))} - {Container?.name ?? "(null)"}";
    }

    public override int GetHashCode()
    {
      // The hash comes only from the metadata, not from messages or tree.
      return this.Meta.GetHashCode();
    }
  }
}
