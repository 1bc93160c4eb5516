using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Inspector
{
    /// <summary>
    /// Objects returned by FindMatches are the ones ShowSearchMatch expects back.
    /// </summary>
    public interface IInspectorSearchableEx : IInspectorSearchable
    {
        /// <summary>
        /// When triggered with some search string, returns all the search combat matches in this structure
        /// </summary>
        IEnumerable<object> FindMatches(string _searchFor);

        /// <summary>
        /// Focus on the given match
        /// </summary>
        void ShowSearchMatch(object _match);
    }
}
