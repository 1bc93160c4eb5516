namespace SolbeTec.GMLParserLibrary;

/// <summary>
/// Host-side queries the syntax-tree builder uses to classify names and to check feature switches.
/// The library depends on the host to answer them.
/// </summary>
public interface IServicesToGMLASTCreator
{
    /// <summary>
    /// Feature switch from the host, asked for by the tree builder.
    /// </summary>
    bool IsStatementFoldingEnabled();

    bool IsNullishFeatureEnabled();
    /// <summary>
    /// Checks if the provided name exists as a built-in function in GML.
    /// </summary>
    /// <param name="functionName"></param>
    /// <returns>True if the user entered string is a built-in GML function. </returns>
    bool IsBuiltinFunction(string functionName);

    /// <summary>
    /// Returns a string of the arguments that a built-in GML function takes. If the function takes
    /// no arguements, an empty string is returned.
    /// </summary>
    /// <param name="functionName"></param>
    /// <returns>A string containing a list of arguments that a built-in GML function uses, empty if none.</returns>
    string GetFunctionArgs(string functionName);

    /// <summary>
    /// Returns an instance of GMLInfo filled with information about the user scripted function or script
    /// provided as functionName.
    /// 
    /// If no information is found, return null.
    /// </summary>
    /// <param name="functionName"></param>
    /// <returns>null if script not found, info for script otherwise</returns>
    GMLInfo GetInfoForScript(string functionName);

    /// <summary>
    /// Checks if a Game Maker resource of the name given exists.
    /// </summary>
    /// <param name="resourceName"></param>
    /// <returns>True if the given string is the name of a resource in the game, false if otherwise.</returns>
    bool ResourceExists(string resourceName);

    /// <summary>
    /// Checks if a Game Maker built in variable of the name given exists.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    bool IsBuiltinVariable(string name);


    /// <summary>
    /// True when the name is a built-in constant of the language rather than a variable, function
    /// or resource.
    /// </summary>
    bool IsBuiltInConstant(string name);

    /// <summary>
    /// returns true if it is the name of an enum that has been defined
    /// (only works while GM is running, new enum macros will not be detected here)
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    bool IsMacroEnumName(string name);
}
