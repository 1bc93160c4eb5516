/*
 * Lets a caller focus a named property, passing an extra argument string.
 */
namespace SolbeTec.Inspector
{
    public interface IInspectorFocusable
    {
        void FocusProperty(string _propertyName, string _args);
    }
}
