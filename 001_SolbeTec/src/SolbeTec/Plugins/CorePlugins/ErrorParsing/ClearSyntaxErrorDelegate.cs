/*
 * Delegate signature whose only argument is a file name string.
 */
namespace SolbeTec.Plugins.CorePlugins.ErrorParsing;

public delegate void ClearSyntaxError(string _file);
