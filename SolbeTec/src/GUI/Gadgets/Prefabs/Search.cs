/*
 * Filters a sequence lazily by a space-separated query: an item passes only when its search text
 * contains every term, ignoring case under the current culture. A blank query returns every item
 * unchanged. Because the filter is an iterator, splitting, selector calls and exceptions happen
 * only when the result is enumerated, and searchString must not be null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SolbeTec.GUI.Gadgets.Prefabs
{
    public static class Search
    {
        public static StringComparison StringComparisonMode => StringComparison.CurrentCultureIgnoreCase;

        public static IEnumerable<T> RunQuery<T>(string searchString, IEnumerable<T> sourceData, Func<T, object> getStringOrArrayOfStringsToSearch)
        {
            // Empty pieces and surrounding spaces are dropped, so " red  box " yields ["red",
            // "box"].
            string[] terms = searchString.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (terms.Length == 0)
            {
                foreach (var d in sourceData) { yield return d; }
                yield break;
            }
            foreach (var d in sourceData)
            {
                // Only a string result is searched; any other result, including null or an array,
                // throws as soon as that item is reached.
                if (getStringOrArrayOfStringsToSearch(d) is string returnValue)
                {
                    int numberOfHits = 0;
                    foreach (var term in terms)
                    {
                        if (returnValue.Contains(term, StringComparisonMode))
                        {
                            numberOfHits++;
                        }
                    }
                    // Every term must hit. For the query "red box", "Big Red Box" is yielded,
                    // while "Red Crate" scores 1 of 2 and is skipped.
                    if (numberOfHits == terms.Length)
                    {
                        yield return d;
                    }
                }
                else
                {
                    throw new Exception("Unsupported search location");
                }
            }
        }
    }
}
