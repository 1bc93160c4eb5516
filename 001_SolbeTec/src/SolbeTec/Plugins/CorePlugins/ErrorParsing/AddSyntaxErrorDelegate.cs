namespace SolbeTec.Plugins.CorePlugins.ErrorParsing;

/// <summary>
/// Calling this delegate adds a new syntax error to the parser
/// It also clears all the syntax errors with the same file, so that the errors
/// corractly overwrite eachother
/// </summary>
public delegate void AddSyntaxError(string _filename, string _resname, int _line, int _column, string _message, string[] _args, string _dndHash, string _dndNode);
