using SolbeTec.Graphics;

namespace Graphics.Text;

/// <summary>
/// The bidi class of every UTF-16 code unit, as a byte holding a Bidi.BidiClass value. The table
/// is the one TextHelper loads from UnicodeData.txt.
/// </summary>
internal static class BidiTypes
{
    public static byte[] Char => TextHelper.BidiClassTable;
}
