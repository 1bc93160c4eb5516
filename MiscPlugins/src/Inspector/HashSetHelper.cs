/*
 * Scans a set of weak references, one by one, for an entry whose live target is the given object
 * by reference; collected targets never match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Plugins.MiscPlugins.Inspector
{
    static class HashSetHelper
    {
        public static bool ContainsWeakRef<T>(this HashSet<WeakReference<T>> set, T obj)
            where T : class
        {
            return set.Any(_a => {
                if (_a.TryGetTarget(out var a))
                    return a == obj;
                return false;
                });
        }
    }
}
