namespace SolbeTec.GMLParserLibrary;

/// <summary>
/// The YYLexPos defines a single location in a file (or perhaps a string).
/// When parsing GML code it is used to find the exact line where an error
/// occurs in order to report the line number to the user.
/// </summary>
public struct YYLexPos
{
    // Member variables:
    public string m_pData;    // the executive string (divided across multiple lines)
    /// <summary>
    /// May be null, in which case m_pName and m_pName2 return empty strings.
    /// </summary>
    public StringRef m_pNameRef; // the name of the file within m_pData
    public int m_line;      // the line number where this pos is found
    public int m_column;    // the column number where this pos is found
    public int m_index;     // the index within the character stream where this pos is found
    /// <summary>
    /// Starts false in the field constructor and is carried over by the copy constructor.
    /// </summary>
    public bool m_lone;

    // Interface:
    public YYLexPos(string _pData, StringRef _pNameRef, int _line, int _column, int _index)
    {
        m_pData = _pData;
        m_pNameRef = _pNameRef;
        m_line = _line;
        m_column = _column;
        m_index = _index;

        m_lone = false;
    }

    /// <summary>
    /// Field-by-field copy. m_pData and m_pNameRef end up shared with the source rather than
    /// duplicated.
    /// </summary>
    public YYLexPos(YYLexPos _other)
    {
        m_pData = _other.m_pData;
        m_pNameRef = _other.m_pNameRef;
        m_line = _other.m_line;
        m_column = _other.m_column;
        m_index = _other.m_index;

        m_lone = _other.m_lone;
    }

    public string m_pName
    {
        get
        {
            // Falls back to an empty string when there is no name reference or no name, so callers
            // never get null.
            return (m_pNameRef?.m_string ?? string.Empty);
        }
    }
    public string m_pName2
    {
        get
        {
            return (m_pNameRef?.m_string2 ?? string.Empty);
        }
    }
}
