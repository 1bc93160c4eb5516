/*
 * Declares callback types that add one syntax error with its file, resource, line, column,
 * message, arguments and DnD hash and node, clear every error, or clear one file's errors.
 */
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.ErrorParsing
{
    public delegate void AddSyntaxError(string _filename, string _resname, int _line, int _column, string _message, string[] _args, string _dndHash, string _dndNode);
    public delegate void ClearAllSyntaxErrors();
    public delegate void ClearSyntaxError(string _file);
}
