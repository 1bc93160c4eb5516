/*
 * Holds lint messages for one piece of code together with the //@Feather directives that govern
 * them, and decides per message whether it is kept. The formatting Add overloads build the text
 * with string.Format and route through AddInner, which asks IsMessageProhibited to weigh the
 * directives, the global lint profile and the strict-types setting before storing anything.
 * Directives must be added before the messages they should affect and in ascending line order,
 * because the check stops scanning at the first directive below the message's line. Messages are
 * disposed on Clear, Remove and RemoveAt only when the collection was created with the
 * parameterless constructor.
 */
namespace DalroMex.Feather
{
  using System;
  using System.Collections;
  using System.Collections.Generic;

  using SolbeTec.Resources;

  using DalroMex.Feather.Config;
  using DalroMex.Feather.GML.Lexer;

  /// <summary>
  /// Represents a collection of messages.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("Count = {Count}")]
  public sealed class LintMessageCollection : IList<LintMessage>
  {
    private const int UpperLimit = 1000;
    /// <summary>
    /// Container for calculated messages.
    /// </summary>
    private readonly List<LintMessage> messages;
    /// <summary>
    /// Directives in insertion order; only IsMessageProhibited, ClearOffendingMessages and
    /// AddRangeDirective read them.
    /// </summary>
    private readonly List<LintMessageDirective> directives;
    /// <summary>
    /// True only from the parameterless constructor; it controls whether removing or clearing also
    /// disposes the messages.
    /// </summary>
    private bool canDispose;

    public int Count => this.messages.Count;

    /// <summary>
    /// Always returns <c>false</c>.
    /// </summary>
    public bool IsReadOnly => false;

    /// <summary>
    /// Gets the lint message at the specified <paramref name="index"/>.
    /// </summary>
    public LintMessage this[int index]
    {
      get => this.messages[index];

      // Replacing an entry does not dispose the message it overwrites.
      set => this.messages[index] = value; 
    }

    public LintMessageCollection()
    {
      this.directives = new List<LintMessageDirective>();
      this.messages = new List<LintMessage>();
      this.canDispose = true;
    }

    public LintMessageCollection(int count)
    {
      this.directives = new List<LintMessageDirective>();
      // Preallocates capacity and turns off disposal, so Clear and removals leave the messages
      // themselves untouched.
      this.messages = new List<LintMessage>(count);
      this.canDispose = false;
    }

    // Helper Methods: Accounts for messages using code.

    /// <inheritdoc cref="Add(LintType, Token, string, string, object[])"/>
    public bool Add(LintType type, Token startToken, Token endToken, string code, string format, params object[] args)
    {
      // Braces in format are placeholders here; a malformed one makes string.Format throw before
      // any filtering happens.
      return this.AddInner(type, startToken, endToken, code, string.Format(format, args));
    }

    /// <inheritdoc cref="Add(LintType, Token, Token, string)"/>
    public bool Add(LintType type, Token startToken, Token endToken, string code, string format)
    {
      return AddInner(type, startToken, endToken, code, format);
    }

    /// <inheritdoc cref="Add(LintType, Token, Token, string)"/>
    public bool Add(LintType type, Token startToken, Token endToken, string code, string format, object arg0)
    {
      return AddInner(type, startToken, endToken, code, string.Format(format, arg0));
    }

    /// <inheritdoc cref="Add(LintType, Token, Token, string)"/>
    public bool Add(LintType type, Token startToken, Token endToken, string code, string format, object arg0, object arg1)
    {
      return AddInner(type, startToken, endToken, code, string.Format(format, arg0, arg1));
    }

    /// <inheritdoc cref="Add(LintType, Token, Token, string)"/>
    public bool Add(LintType type, Token startToken, Token endToken, string code, string format, object arg0, object arg1, object arg2)
    {
      return AddInner(type, startToken, endToken, code, string.Format(format, arg0, arg1, arg2));
    }

    /// <inheritdoc cref="Add(LintType, Token, string, string, object[])"/>
    public bool Add(LintType type, Token startToken, string code, string content, params object[] args)
    {
      // Single-token overloads pass startToken as both ends of the message span.
      return AddInner(type, startToken, startToken, code, string.Format(content, args));
    }

    /// <inheritdoc cref="Add(LintType, Token, Token, string)"/>
    public bool Add(LintType type, Token startToken, string code, string content)
    {
      // Content is stored unformatted, so literal braces are kept as written.
      return AddInner(type, startToken, startToken, code, content);
    }

    /// <inheritdoc cref="Add(LintType, Token, Token, string)"/>
    public bool Add(LintType type, Token startToken, string code, string content, object arg0)
    {
      return AddInner(type, startToken, startToken, code, string.Format(content, arg0));
    }

    /// <inheritdoc cref="Add(LintType, Token, Token, string)"/>
    public bool Add(LintType type, Token startToken, string code, string content, object arg0, object arg1)
    {
      return AddInner(type, startToken, startToken, code, string.Format(content, arg0, arg1));
    }

    /// <inheritdoc cref="Add(LintType, Token, Token, string)"/>
    public bool Add(LintType type, Token startToken, string code, string content, object arg0, object arg1, object arg2)
    {
      return AddInner(type, startToken, startToken, code, string.Format(content, arg0, arg1, arg2));
    }

    /// <summary>
    /// Adds a message to the collection. The message will be automatically ignored if applicable.
    /// </summary>
    /// <param name="type">The message type.</param>
    /// <param name="code">The offical message code, or empty.</param>
    /// <param name="content">The message content.</param>
    /// <returns><c>true</c> if the message been written; <c>false</c> if the message was ignored.</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private bool AddInner(LintType type, Token startToken, Token endToken, string code, string content)
    {
      // Filtering happens before a LintMessage is built; the false result lets RaiseLintMessage
      // skip its quick fixes.
      if (IsMessageProhibited(type, code, startToken)) return false;
      // Goes through the public Add, which stores without any filtering.
      this.Add(new LintMessage(type, startToken, endToken, code, content));
      return true;
    }

    public void AddDirective(string code, int line, LintMessageDirectiveType type, string path)
    {
      if (code == null) throw new ArgumentNullException(nameof(code));
      LintMessageDirective item = new LintMessageDirective(code, line, type, path);
      this.directives.Add(item);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Add(LintMessage item)
    {
      // No prohibition check here; callers that need directive handling must use the typed
      // overloads.
      this.messages.Add(item);
    }

    public void Clear()
    {
      if (this.canDispose)
        for (int i = 0; i < this.messages.Count; i++)
          this.messages[i].Dispose();
      this.messages.Clear();
      // Directives go too, so they must be re-added before new messages are checked.
      this.directives.Clear();
    }

    /// <summary>
    /// Clears all offending messages until we can merge everything into profile.json.
    /// GM1100.
    /// </summary>
    public void ClearOffendingMessages()
    {
      // Count is re-read each pass; after a removal i is stepped back so the item that shifted
      // into slot i is not skipped, e.g. removing at 2 leaves i at 2 on the next pass.
      for (int i = 0; i < this.Count; i++)
      {
        LintMessage item = this.messages[i];
        // Only GM1100 messages are re-tested against the directives and profile currently held.
        if (item.Code == "GM1100" && this.IsMessageProhibited(item.Type, item.Code, item.StartToken))
        {
          this.RemoveAt(i);
          i--;
        }
      }
    }

    public bool Contains(LintMessage item) => this.messages.Contains(item);

    public void CopyTo(LintMessage[] array, int arrayIndex) => this.messages.CopyTo(array, arrayIndex);

    public bool Remove(LintMessage item)
    {
      // Disposal only follows a successful removal, and a null item is tolerated.
      if (this.messages.Remove(item))
      {
        if (this.canDispose)
          item?.Dispose();
        return true;
      }
      return false;
    }

    public int IndexOf(LintMessage item) => this.messages.IndexOf(item);

    public void Insert(int index, LintMessage item) => this.messages.Insert(index, item);

    public void RemoveAt(int index)
    {
      // An out-of-range index is ignored instead of throwing as List.RemoveAt would.
      if (index < 0 || index >= this.messages.Count) return;
      if (this.canDispose)
        this.messages[index].Dispose();
      this.messages.RemoveAt(index);
    }

    public IEnumerator<LintMessage> GetEnumerator()
    {
      return (IEnumerator<LintMessage>)this.messages.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }

    // PRIVATE METHODS.

    private bool IsMessageProhibited(LintType type, string code, Token token)
    {
      // The Ignore type is always suppressed, before directives or settings are consulted.
      if (type == LintType.Ignore) return true; 
      
      // Local copies start from global settings; UseProfile directives change them only for this
      // one check.
      LintProfile profile = FeatherRuntime.Settings.LintRule.Profile;
      bool compilerStrict = FeatherRuntime.Settings.UseStrictTypes;
      int tokenLine = token.Line;
      bool result = false;

      // Using //@Feather directives.
      for (int i = 0; i < this.directives.Count; i++)
      {
        LintMessageDirective directive = this.directives[i];
        // Relies on ascending line order: every later directive is assumed to sit below the token
        // too.
        if (tokenLine < directive.Line) break;
        // UseProfile directives apply to every code; the others need an exact code match or the
        // code "all".
        if (directive.Type == LintMessageDirectiveType.UseProfile || directive.Code == code || directive.Code == "all")
        {
          switch (directive.Type)
          {
            // Use once, clear.
            case LintMessageDirectiveType.DisableOnce:
              // continue advances the directive loop, so a DisableOnce on another line has no
              // effect at all.
              if (tokenLine != directive.Line) continue;
              return true;

            // Disable, remaning.
            case LintMessageDirectiveType.Disable:
              result = true;
              break;

            // Back to default.
            case LintMessageDirectiveType.Restore:
              result = false; 
              break;

            case LintMessageDirectiveType.UseProfile:
              // The directive's code names the setting; unrecognised names leave both values
              // unchanged.
              switch (directive.Code)
              {
                case "strict": compilerStrict = true; break;
                case "relaxed": compilerStrict = false; break;
                case "syntax-errors": profile = LintProfile.SyntaxErrors; break;
                case "type-errors": profile = LintProfile.TypeErrors; break;
                case "all": profile = LintProfile.All; break;
                case "none": profile = LintProfile.None; break;
              }
              break;
          }
        }
      }

      // We don't need to build messages \w full context under x configuration.
      if (!compilerStrict)
      {
        // Ignore these checks when we aren't using up-to-date compilers
        if (code == "GM1009" || code == "GM1010" || code == "GM1011" || code == "GM1013" || code == "GM1028" || code == "GM1029"
          || code == "GM1035" || code == "GM1043")
        {
          // Without strict types these codes are suppressed even when a Restore reset the result.
          result = true;
        }
      }

      // The profile lookup is skipped once a directive or the strict rule has already suppressed
      // the code.
      if (!result && LintDatabase.IsMessageProhibitedInProfile(code, profile))
        result = true;
      return result;
    }

    private string GetViewPath(ResourceBase id)
    {
      List<string> items = new List<string>(4);
      // Climbs parents up to the project, prepending each name; a resource scr_a in folder Scripts
      // gives "/Scripts/scr_a", and a null id gives "/".
      while (id != null && id.GetType() != typeof(GMProject))
      {
        items.Insert(0, id.name);
        id = id.parent;
      }
      return "/" + string.Join("/", items);
    }

    public override int GetHashCode()
    {
      // Order-sensitive combination of message hashes; an empty collection yields 19, and the
      // arithmetic wraps on overflow.
      int result = 19;
      for (int i = 0; i < this.Count; i++)
      {
        LintMessage message = this[i];
        result = (result * 31) + message.GetHashCode();
      }
      return result;
    }

    public void AddRangeDirective(LintMessageCollection dest)
    {
      // The argument is only read from; each of its directives is copied in through AddDirective
      // with its null check.
      foreach (LintMessageDirective directive in dest.directives)
        this.AddDirective(directive.Code, directive.Line, directive.Type, directive.Path);
    }

    public void AddRange(LintMessageCollection source)
    {
      // Appends the source's message references directly, bypassing filtering and copying no
      // directives.
      this.messages.AddRange(source);
    }
  }
}
