namespace SolbeTec.GMLParserLibrary;

/// <summary>
/// A file name shared by reference between the lexer positions of one parse: m_string is the name
/// shown to the user, m_string2 an optional second name (may be null). YYLexPos reads both through
/// m_pName and m_pName2.
/// </summary>
public class StringRef
{
    // Member variables:
    public string m_string;
    public string m_string2;

    // Constructor(s):
    public StringRef(string _string, string _string2)
    {
        m_string = _string;
        m_string2 = _string2;
    }
}
