/*
 * Callback type that receives the targets as a mutable List of objects.
 */
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Resources.ObjectPropertyHelper;

namespace SolbeTec.Inspector
{
    public delegate void InspectorMultiTarget(List<object> _targets);
}
