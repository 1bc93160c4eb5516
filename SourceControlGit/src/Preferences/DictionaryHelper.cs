/*
 * Compares two dictionaries by content: they must hold the same number of entries, and every key
 * of the first must be found in the second with an equal value. The two-argument overload passes
 * no comparer, so values are compared with the default equality for their type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Plugins.SourceControlGit.Preferences
{
    public static class DictionaryHelper
    {
        public static bool Equal<TKey, TValue>(
            this IDictionary<TKey, TValue> first,
            IDictionary<TKey, TValue> second)
        {
            return Equal(first, second, null);
        }

        public static bool Equal<TKey, TValue>(
            this IDictionary<TKey, TValue> first,
            IDictionary<TKey, TValue> second,
            IEqualityComparer<TValue> valueComparer)
        {
            // Checking references first means the same instance, or two nulls, is equal without
            // walking the entries.
            if (first == second)
            {
                return true;
            }
            if (first == null || second == null)
            {
                return false;
            }
            // Equal counts mean that finding each key of first in second is enough; no second pass
            // over second is needed.
            if (first.Count != second.Count)
            {
                return false;
            }

            valueComparer = valueComparer ?? EqualityComparer<TValue>.Default;

            foreach (KeyValuePair<TKey, TValue> kvp in first)
            {
                TValue secondValue;
                if (!second.TryGetValue(kvp.Key, out secondValue))
                {
                    return false;
                }
                if (!valueComparer.Equals(kvp.Value, secondValue))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
