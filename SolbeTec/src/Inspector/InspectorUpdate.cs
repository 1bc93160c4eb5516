/*
 * Update callback; its bool tells handlers whether the update is forced.
 */
namespace SolbeTec.Inspector
{
    public delegate void InspectorUpdate(bool _forceUpdate);
}
