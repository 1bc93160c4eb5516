/*
 * Pairs a text document tab with a flag telling whether it was modified.
 */
using SolbeTec.GMDebug;
using SolbeTec.GUI.Gadgets.Documents;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
    internal class cSourceView
    {
        public TextDocumentTabItem TabItem;
        public bool Modified;
    }
}
