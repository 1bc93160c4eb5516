/*
 * Joins list items into one text by appending each converted item to a shared string reference
 * cell.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static partial class StringModule
{
    internal static string JoinSeparated<T>(string separator, FSharpFunc<T, string> toString, FSharpRef<string> argsText, FSharpList<T> xs)
    {
        if (xs.IsEmpty)
            return argsText.contents;
        // The separator is added only once there is text, so ", " over [a; b] gives "a, b".
        if (argsText.contents.Length > 0) argsText.contents = argsText.contents + separator;
        argsText.contents = argsText.contents + toString.Invoke(xs.Head);
        return JoinSeparated(separator, toString, argsText, xs.Tail);
    }
}
