/*
 * Marker attribute, itself tagged Embedded, declared in the Microsoft.CodeAnalysis namespace.
 */
namespace Microsoft.CodeAnalysis
{
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
