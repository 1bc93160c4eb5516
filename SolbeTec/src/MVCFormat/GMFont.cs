/*
 * Declares four option enums for font settings, which GMFont_Controller and GMFont_View expose as
 * hinting, glyphOperations, interpreter and pointRounding.
 */
namespace SolbeTec.MVCFormat
{
    #region Building Enums
    public enum eFontHinting
    {
        fh_FullHinting,
        fh_Autohinting,
        fh_NoHinting
    }

    public enum eGlyphOperations
    {
        go_LinearOnly,
        go_HintedOnly,
        go_BothSelectable
    }

    public enum eFontInterpreter
    {
        fi_FreeType_2,
        fi_FreeType_2_with_LCD,
        fi_FreeType_2_vertical
    }
    /// <summary>
    /// Members take the implicit values 0 to 3 in declaration order.
    /// </summary>
    public enum eFixedPointRounding
    {
        fr_None,
        fr_Round,
        fr_Ceiling,
        fr_Floor
    }
    #endregion
}
