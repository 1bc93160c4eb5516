/*
 * Helpers for F# Result values over lists and over optional successes. Two loops walk an F# list,
 * apply a function to each element, gather successes and failures newest-first, and reverse them
 * at the end. They return Ok with the successes only when no failure was gathered; otherwise they
 * return Error with the failures. Three further functions carry a Result of an option through
 * bind, map and default steps. In those functions an Error passes through unchanged.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;

public static partial class ResultModule
{

/// <summary>
/// The accumulators are built by consing and reversed once at the end, so with empty starting lists
/// the results keep input order. For example, xs [1;2;3] where 2 maps to Error e gives oks [3;1]
/// and errors [e], and the result is Error [e].
/// </summary>
internal static FSharpResult<FSharpList<U>, FSharpList<TError>> CollectOkOrErrors<T, U, TError>(FSharpList<T> xs, FSharpFunc<T, FSharpResult<U, TError>> mapping, FSharpList<U> oks,
    FSharpList<TError> errors)
{
    // The loop reassigns xs instead of recursing, so stack depth stays constant however long the
    // list is.
    while (true)
    {
        var current = xs;
        // Only the empty F# list has a null tail, so this test means xs still has a head to
        // process.
        if (!Operators.IsNull(current.TailOrNull))
        {
            var tail = current.TailOrNull;
            var head = current.HeadOrDefault;
            var matchValue = mapping.Invoke(head);
            if (!matchValue.IsOk)
            {
                var error = matchValue.ErrorValue;
                xs = tail;
                errors = FSharpList<TError>.Cons(error, errors);
                continue;
            }
            else
            {
                var ok = matchValue.ResultValue;
                oks = FSharpList<U>.Cons(ok, oks);
                xs = tail;
                continue;
            }
        }
        else if (Operators.IsNull(errors.TailOrNull))
        {
            // The list is exhausted with no errors, so the successes are reversed back into input
            // order. An empty xs with empty accumulators gives Ok of an empty list.
            return FSharpResult<FSharpList<U>, FSharpList<TError>>.NewOk(ListModule.Reverse<U>(oks));
        }
        else
        {
            // A single error discards every success; errors come back in the order they were met.
            return FSharpResult<FSharpList<U>, FSharpList<TError>>.NewError(
                ListModule.Reverse<TError>(errors));
        }
    }
}

/// <summary>
/// Walks the list like CollectOkOrErrors, except an Ok None from chooser drops the element without
/// counting it as an error.
/// </summary>
internal static FSharpResult<FSharpList<U>, FSharpList<TError>> ChooseOkOrErrors<
    T, U, TError>(FSharpList<T> xs, FSharpFunc<T, FSharpResult<FSharpOption<U>, TError>> chooser,
    FSharpList<U> oks, FSharpList<TError> errors)
{
    while (true)
    {
        var current = xs;
        if (!Operators.IsNull(current.TailOrNull))
        {
            var tail = current.TailOrNull;
            var head = current.HeadOrDefault;
            var matchValue = chooser.Invoke(head);
            if (!matchValue.IsOk)
            {
                var error = matchValue.ErrorValue;
                xs = tail;
                errors = FSharpList<TError>.Cons(error, errors);
                continue;
            }
            else
            {
                var option = matchValue.ResultValue;
                // FSharpOption represents None as null, so this separates Some from None.
                if (!Operators.IsNull(option))
                {
                    var x = option.Value;
                    oks = FSharpList<U>.Cons(x, oks);
                    xs = tail;
                    continue;
                }
                else
                {
                    // An Ok None is skipped, so it adds to neither list.
                    xs = tail;
                    continue;
                }
            }
        }
        else if (Operators.IsNull(errors.TailOrNull))
        {
            return FSharpResult<FSharpList<U>, FSharpList<TError>>.NewOk(ListModule.Reverse<U>(oks));
        }
        else
        {
            return FSharpResult<FSharpList<U>, FSharpList<TError>>.NewError(
                ListModule.Reverse<TError>(errors));
        }
    }
}

/// <summary>
/// f runs only on Ok Some v. If f fails, its error becomes the result; if it succeeds, its value is
/// wrapped back in Some.
/// </summary>
public static FSharpResult<FSharpOption<U>, TError> ResultOptionBind<T, U, TError>(FSharpFunc<T, FSharpResult<U, TError>> f, FSharpResult<FSharpOption<T>, TError> resultOption)
{
    if (resultOption.IsOk)
    {
        var option = resultOption.ResultValue;
        if (!Microsoft.FSharp.Core.Operators.IsNull(option))
        {
            var value = option.Value;
            var matchValue = f.Invoke(value);
            if (matchValue.IsOk)
            {
                var ok = matchValue.ResultValue;
                return FSharpResult<FSharpOption<U>, TError>.NewOk(FSharpOption<U>.Some(ok));
            }
            else
            {
                var err = matchValue.ErrorValue;
                return FSharpResult<FSharpOption<U>, TError>.NewError(err);
            }
        }
        else
        {
            // Null is None here, so Ok None passes through without calling f.
            return FSharpResult<FSharpOption<U>, TError>.NewOk(null);
        }
    }
    else
    {
        var err = resultOption.ErrorValue;
        return FSharpResult<FSharpOption<U>, TError>.NewError(err);
    }
}

/// <summary>
/// Same shape as ResultOptionBind, but f cannot fail, so Ok Some v becomes Ok Some (f v).
/// </summary>
public static FSharpResult<FSharpOption<U>, TError> ResultOptionMap<T, U, TError>(FSharpFunc<T, U> f, FSharpResult<FSharpOption<T>, TError> resultOption)
{
    if (resultOption.IsOk)
    {
        var option = resultOption.ResultValue;
        if (!Microsoft.FSharp.Core.Operators.IsNull(option))
        {
            var value = option.Value;
            return FSharpResult<FSharpOption<U>, TError>.NewOk(FSharpOption<U>.Some(f.Invoke(value)));
        }
        else
        {
            return FSharpResult<FSharpOption<U>, TError>.NewOk(null);
        }
    }
    else
    {
        var err = resultOption.ErrorValue;
        return FSharpResult<FSharpOption<U>, TError>.NewError(err);
    }
}

/// <summary>
/// Removes the option layer: Ok Some x gives Ok x and Ok None gives Ok defaultForOkNone. The
/// default is a plain value, so the caller builds it even when it goes unused.
/// </summary>
public static FSharpResult<T, TError> ResultOptionDefaultWith<T, TError>(T defaultForOkNone, FSharpResult<FSharpOption<T>, TError> resultOption)
{
    if (resultOption.IsOk)
    {
        var option = resultOption.ResultValue;
        if (!Microsoft.FSharp.Core.Operators.IsNull(option))
        {
            var x = option.Value;
            return FSharpResult<T, TError>.NewOk(x);
        }
        else
        {
            return FSharpResult<T, TError>.NewOk(defaultForOkNone);
        }
    }
    else
    {
        var err = resultOption.ErrorValue;
        return FSharpResult<T, TError>.NewError(err);
    }
}

}
