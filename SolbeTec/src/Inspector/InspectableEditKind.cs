/*
 * Three edit levels; FullEdit is zero, so an unset field reads as FullEdit.
 */
namespace SolbeTec.Inspector
{
    public enum InspectableEditKind
    {
        FullEdit,
        GhostEdit,
        ViewOnly
    }
}
