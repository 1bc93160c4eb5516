/*
 * Names output streams as bit flags that can be combined, and whether a write ends its line.
 */
using System;
using System.Xml.Serialization;

namespace SolbeTec.Core.Utils
{
    #region Enums

    [Flags]
    public enum eOutputStream
    {
        None            = 0,
        Output          = 1,     // Console Output
        SearchResults   = 2,     // Search Output
        SourceControl   = 4,     // SCM CMD Output
        AssetCompiler   = 8,     // ASSET
        ProjectTool     = 16,    // PROJECT
        ProjectHealth   = 32,

        /// <summary>
        /// Sums to 63, the union of every non-zero stream above; None stays 0.
        /// </summary>
        all = Output | SearchResults | SourceControl | AssetCompiler | ProjectTool | ProjectHealth,
    };

    public enum eOutputType
    {
        Write,
        WriteLine,
    };

    #endregion
}
