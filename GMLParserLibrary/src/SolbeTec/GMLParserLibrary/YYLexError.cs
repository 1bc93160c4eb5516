/*
 * Carries a lexing error as an exception. The constructor stores a category, a copy of the source
 * position, a message with arguments, optional documentation entries and a region flag.
 */
using System.Linq;

namespace SolbeTec.GMLParserLibrary;

public class YYLexError : System.SystemException
{
    // Constructor(s):
    public YYLexError(string type, YYLexPos pos, string message, string[] args, System.Collections.Generic.IList<GMLLexer.YYDocEntry> _dndAction = null, bool _bRegionError = false)
    {
        mType = type;
        mPos = new YYLexPos(pos);
        mMessage = message;
        mArgs = args;
        m_dndAction = _dndAction;
        mRegionError = _bRegionError;

        // Without entries, DnDHash and DnDName keep their string.Empty initialisers. With entries,
        // each takes the Value of the first entry of the matching type.
        if (m_dndAction != null)
        {
            DnDHash = m_dndAction.FirstOrDefault(_yy => _yy.Type == GMLLexer.EDocTypes.DnDHash).Value;
            DnDName = m_dndAction.FirstOrDefault(_yy => _yy.Type == GMLLexer.EDocTypes.DnDAction).Value;
        }
    }

    // Member variables:
    public readonly string mType;
    public readonly YYLexPos mPos;
    public readonly string mMessage;
    public readonly string[] mArgs;
    private readonly System.Collections.Generic.IList<GMLLexer.YYDocEntry> m_dndAction = null;
    public readonly string DnDHash = string.Empty;
    public readonly string DnDName = string.Empty;
    public readonly bool mRegionError;
}
