using System;
using System.Xml.Serialization;

namespace SolbeTec.Core.Utils
{
    #region Enums

    /// <summary>
    /// Each value is a distinct bit so several output channels can be combined in one mask; a new
    /// channel needs the next power of two, 64.
    /// </summary>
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

        // The other names callers use: the console output, the search results and none.
        Error = Output,
        StdOut = Output,
        Important = Output,
        ProgramOutput = Output,
        OUT = Output,
        DebugMessage = Output,
        NORMAL = Output,
        STANDARD = Output,
        Message = Output,
        WARNING = Output,
        Debug = Output,
        STDOUT = Output,
        OSMessages = Output,
        OM_REDIRECT = Output,
        eOutputStreamOutput = Output,
        StdErrStdOut = Output,
        StdError = Output,
        stderr = Output,
        Errors = Output,
        Console = Output,
        ErrorOutput = Output,
        GeneralInfo = Output,
        LogInfoError = Output,
        TARGET = Output,
        stdOut = Output,
        Warning = Output,
        STDOUT_STDERR = Output,
        kCondOutput = Output,
        OM_STD_OUT = Output,
        StandardOutput = Output,
        StandardOut = Output,
        CombinedError = Output,
        eOutput_Combined = Output,
        Default = Output,
        Compiler = Output,
        error = Output,
        finish = Output,
        SearchReplace = SearchResults,
        SEARCH = SearchResults,
        SEARCH_OUTPUT = SearchResults,
        eOS_SEARCH = SearchResults,
        SearchResult = SearchResults,
        output_search = SearchResults,
        eSourceControl = SourceControl,
        NONE = None,
        kNoOutput = None,
        DontShow = None,
        output_null = None,
        all = Output | SearchResults | SourceControl | AssetCompiler | ProjectTool | ProjectHealth,
    };

    /// <summary>
    /// Write appends without a line break, WriteLine ends the line.
    /// </summary>
    public enum eOutputType
    {
        Write,
        WriteLine,
        eStdOutput = WriteLine,
    };

    #endregion
}
