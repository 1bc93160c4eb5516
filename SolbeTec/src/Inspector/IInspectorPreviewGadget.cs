/*
 * Preview gadget contract: it takes an untyped source object and has a read-only flag.
 */
namespace SolbeTec.Inspector
{
    public interface IInspectorPreviewGadget
    {
        void SetSource(object _sourceObject);

        bool ReadOnly { get; set; }
    }
}
