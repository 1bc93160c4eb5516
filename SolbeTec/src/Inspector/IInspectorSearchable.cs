/*
 * Exposes the InspectorSearchElement items that an inspector search can look through.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Inspector
{
    public interface IInspectorSearchable
    {
        IEnumerable<InspectorSearchElement> SearchElements { get; }
    }
}
