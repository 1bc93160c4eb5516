namespace GMXExtensionConverter
{
    /// <summary>
    /// The resource tree of an imported .gmx project. The importer keeps one per file; the tree
    /// itself is rebuilt from the resource lists, so it holds nothing yet.
    /// </summary>
    internal class GMXTree
    {
    }

    /// <summary>
    /// Types of the older extension converter that the importer's resource file record still names.
    /// </summary>
    internal enum GMResourceType
    {
    }

    internal class GMLobby
    {
    }

    internal class GMResource
    {
    }
}
