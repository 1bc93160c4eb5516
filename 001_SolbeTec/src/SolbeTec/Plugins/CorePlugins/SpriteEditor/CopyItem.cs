/*
 * Pairs a SequenceDopeSheetKey with a frame IdReference.
 */
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.SpriteEditor
{
    internal struct CopyItem
    {
        public SequenceDopeSheetKey Key;
        public IdReference Frame;
    }
}
