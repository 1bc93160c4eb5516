/*
 * Declares an empty internal sealed marker attribute. It carries no data, and its usage list
 * allows modules, classes, structs, enums, interfaces, delegates, constructors, methods,
 * properties, fields and events.
 */
namespace Microsoft.CodeAnalysis;

[System.AttributeUsage(
    System.AttributeTargets.Module |
    System.AttributeTargets.Class |
    System.AttributeTargets.Struct |
    System.AttributeTargets.Enum |
    System.AttributeTargets.Constructor |
    System.AttributeTargets.Method |
    System.AttributeTargets.Property |
    System.AttributeTargets.Field |
    System.AttributeTargets.Event |
    System.AttributeTargets.Interface |
    System.AttributeTargets.Delegate)]
internal sealed class EmbeddedAttribute : System.Attribute
{
}
