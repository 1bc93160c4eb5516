/*
 * Fallback language definition for unrecognised files. It shows no status bar text, reports no
 * symbol match (with both out positions zeroed) and turns code folding off.
 */
using SolbeTec.Core.Utils;
using FendaRen.Text;

namespace FendaRen.Config.Languages
{
    internal class PlainTextDef : CodeDefinition
    {
        public PlainTextDef()
        {
        }

        public override string GetStatusBarString(Document _doc, int row, int column, Colour _labelColour)
        {
            return "";
        }

        public override ESymbolMatchType GetSymbolMatch(Document doc, CursorPos _cp, out int line, out int col)
        {
            line = 0;
            col = 0;
            return ESymbolMatchType.E_MATCH_OFF;
        }

        public override bool AllowCodeFolding() => false;
    }
}
