/*
 * An empty, sealed attribute with no data that can be applied only to methods.
 */
using System;

namespace MethodMarkers
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Method)]
    internal sealed class MethodMarkerAttribute : global::System.Attribute
    {
    }
}
