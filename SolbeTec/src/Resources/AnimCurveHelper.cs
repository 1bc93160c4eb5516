/*
 * Holds one static event field that is created at type initialisation and shared across the
 * assembly.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Core;

namespace SolbeTec.Resources
{
    internal static class AnimCurveHelper
    {
        public static WeakEventStruct<EmptyCallback> OnAnyAnimCurveChanged = new WeakEventStruct<EmptyCallback>();
    }
}
