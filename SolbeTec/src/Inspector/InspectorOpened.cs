/*
 * Callback type that is handed the IInspectorModule that was opened.
 */
namespace SolbeTec.Inspector
{
    public delegate void InspectorOpened(IInspectorModule _inspectorModule);
}
