/*
 * Defines shader code syntax for the editor from given symbol and keyword strings, with region
 * parsing as its only syntax pass.
 */
using FendaRen;
using FendaRen.Config;

namespace SolbeTec.TextEditor
{
    class ShaderDef : CodeDefinition
    {
        #region Construction
            public ShaderDef(string _symbols, string _keywords)
            {
                AddSymbols(_symbols);
                AddKeywords(_keywords);
                // Runs after both the symbols and the keywords have been added.
                BuildSymbolLists();
            }
        #endregion

        #region Utility Methods
            public override void ParseSyntax(Document _doc)
            {
                // Documents without a Resource are left unparsed.
                if (_doc.Resource != null)
                {
                    _doc.ParseRegions();
                }
            }

            public override bool ManualRegionParse()
            {
                return true;
            }
        #endregion
    }
}
