/*
 * Orders two string lists: null before non-null, then shorter before longer by the count
 * difference, then by the first pair that differs ordinally, so [a,b] against [a,c] is negative.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.TextEditor2.TextMate;

internal static class CompareUtility
{
    public static int StringArrayCompareOrdinal(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        if (a == null && b == null) return 0;
        if (a == null) return -1;
        if (b == null) return 1;

        var aLength = a.Count;
        var bLength = b.Count;
        if (aLength != bLength) return aLength - bLength;

        for (var i = 0; i < aLength; i++)
        {
            var res = String.CompareOrdinal(a[i], b[i]);
            if (res != 0) return res;
        }

        return 0;
    }
}
