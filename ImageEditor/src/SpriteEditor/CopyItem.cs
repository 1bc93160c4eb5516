/*
 * Pairs a dope sheet key with a frame resource as one copied entry.
 */
using SolbeTec.Resources;

namespace SolbeTec.Plugins.SpriteEditor;

internal struct CopyItem
{
    public GUI.Gadgets.Sequences.SequenceDopeSheetKey Key;
    public ResourceBase Frame;
}
