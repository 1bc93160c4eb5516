namespace SolbeTec.Plugins.AssetBrowser;

/// <summary>
/// Enumeration of the 3 types of asset browser sorting options
/// </summary>
public enum eSortType
{
    /// <summary>
    /// AtoZ and ZtoA sort by name; Custom keeps the order the user arranged.
    /// </summary>
    AtoZ,
    ZtoA,
    Custom
}
