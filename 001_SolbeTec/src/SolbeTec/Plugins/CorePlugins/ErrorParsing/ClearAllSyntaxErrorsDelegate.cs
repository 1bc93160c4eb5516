namespace SolbeTec.Plugins.CorePlugins.ErrorParsing;

/// <summary>
/// Calling this delegate stops all errors to be set
/// </summary>
public delegate void ClearAllSyntaxErrors();
