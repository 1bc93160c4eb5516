namespace SolbeTec.GUI.Gadgets.Sequences.Traits;

/// <summary>
/// Marks a canvas item whose selection is always drawn as its axis-aligned box, even when the
/// tight oriented box is asked for (a nested sequence has no single shape of its own).
/// </summary>
public interface STraitForceDisplayAABB
{
}
