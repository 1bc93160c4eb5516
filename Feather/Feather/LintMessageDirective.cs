namespace DalroMex.Feather
{
  using System;

  /// <summary>
  /// Represents a parsed //@Feather directive.
  /// </summary>
  public sealed class LintMessageDirective
  {
    /// <summary>
    /// The message code.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// The 0-indexed line number at which this directive is present.
    /// </summary>
    public int Line { get; }

    /// <summary>
    /// The directive type.
    /// </summary>
    public LintMessageDirectiveType Type { get; }

    /// <summary>
    /// Carried through when directives are copied between collections; not used in matching.
    /// </summary>
    public string Path { get; }

    public LintMessageDirective(string code, int line, LintMessageDirectiveType type, string path)
    {
      // A null code is rejected, so directive matching can compare Code without a null check.
      Code = code ?? throw new ArgumentNullException(nameof(code));
      // Compared against token lines when deciding whether the directive is in effect.
      Line = line;
      Type = type;
      Path = path;
    }
  }
}
