/*
 * Callback type that receives the selected elements as an IList of objects.
 */
using System.Collections.Generic;

namespace SolbeTec.Inspector
{
    public delegate void InspectorSelected(IList<object> _elements);
}
