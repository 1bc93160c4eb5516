using System.Diagnostics.CodeAnalysis;

namespace dortevel;

/// <summary>
/// This class represents something which can carry errors, inclusive of other
/// nested error handlers.
/// </summary>
public class ErrorHandler {
    /// <summary>
    /// Stays null until the first error is added, so a handler that never fails allocates no list.
    /// </summary>
    private List<string>? errors;

    public bool NoErrors() => errors == null || errors.Count == 0;
    public bool HasErrors() => !NoErrors(); 

    // Errors are hidden in case future expansion is needed.
    protected List<string> GetErrors() {
        if(errors == null) {
            errors = new();
        }

        return errors;
    }

    /// <summary>
    /// Always returns at least one entry, so a failure is never reported with an empty list.
    /// </summary>
    public List<string> CompleteErrors() {
        if(NoErrors()) {
            AddError("failed with no error message");    
        }

        return errors!;
    }

    public void AddError(string error) => GetErrors().Add(error);
    /// <summary>
    /// The format overload prefixes "Error : "; the single-string overload adds the text unchanged.
    /// </summary>
    public void AddError(string _errorMsg, params object[] _msgs) => GetErrors().Add($"Error : {string.Format(_errorMsg, _msgs)}");
    public void AppendErrors(IEnumerable<string> _errors) => GetErrors().AddRange(_errors);
}

/// <summary>
/// This generic type acts a monadic error handling construct (similar to Rust Result<T, E>),
/// in which the type T and the inner Vec<string> for errors is completed or destroyed during the
/// Result's creation.
/// </summary>
/// <typeparam name="T">This is the type the Result represents</typeparam>
public class ResultBuilder<T> : ErrorHandler where T : class {
    /// <summary>
    /// Any error recorded before completion turns the value into a failure and discards it.
    /// </summary>
    public Result<T> Complete(T value) {
        if(HasErrors()) {
            return Failure();
        }

        return Result<T>.Success(value);
    }

    public Result<T> Failure(string _errorMsg, params object[] _msgs) {
        AddError(_errorMsg, _msgs);
        // The failure shares this builder's list rather than a copy, so errors added to the
        // builder later also show up in the result.
        return Result<T>.Failure(GetErrors());
    }
    
    public Result<T> Failure() {
        if(NoErrors()) {
            AddError("failed with no error message");
        }

        return Result<T>.Failure(GetErrors());
    }
}

public class ResultStructBuilder<T> : ErrorHandler where T : struct {
    public ResultStruct<T> Complete(T value) {
        if(HasErrors()) {
            return Failure();
        }

        return ResultStruct<T>.Success(value);
    }

    public ResultStruct<T> Failure(string _errorMsg, params object[] _msgs) {
        AddError(_errorMsg, _msgs);
        return ResultStruct<T>.Failure(GetErrors());
    }
    
    public ResultStruct<T> Failure() {
        if(NoErrors()) {
            AddError("failed with no error message");
        }

        return ResultStruct<T>.Failure(GetErrors());
    }
}

/// <summary>
/// This generic type represents a Result<T> (similar to Rust Result<T, error>), in which T and the inner
/// Vec<string> for errors cannot be directly queried. This requires the use of Unwrap* methods, which
/// conditionally allow you to get the value of T, immediately destroying the Result<T> in the process.
/// </summary>
public struct Result<T> where T : class {
    private T? value {get; init;}    

    public List<string>? Errors {get; init;}
    /// <summary>
    /// A failure always carries a non-empty list from the builders, so HasErrors alone tells
    /// success from failure.
    /// </summary>
    public bool HasErrors() => Errors != null && Errors.Count > 0;

    private Result(T? _value, List<string>? _errors) {
        value = _value;
        Errors = _errors;
    }

    public static Result<T> Success(T value) => new Result<T>(value, null);
    public static Result<T> Failure(List<string> errors) => new Result<T>(null, errors);

    /// <summary>
    /// Unwraps the value of a Result<T>, returning default/null value, and appending a nested Result<T>.Errors
    /// status to its parent's error list.
    /// </summary>
    public T? UnwrapNested(ErrorHandler parentErrorHandler) {
        // Errors are handed to the parent before the value is checked, so the parent collects them
        // even when a value comes back.
        if(Errors != null) {
            parentErrorHandler.AppendErrors(Errors);
        }

        if(!HasErrors()) return value;
        
        return default;
    }

    public T? UnwrapOrPrintErrors() {
        if(Errors != null) {
            foreach(var e in Errors) {
                Log.WriteError(e);
            }
        }

        if(!HasErrors()) return value;
        
        return default;
    }
}

/// <summary>
/// Static extensions to the Result<T> and ResultStruct<T> construct.
/// </summary>
public static class ResultExtensions {
    /// <summary>
    /// Stops at the first failing result; later results are never enumerated and their errors are
    /// not collected.
    /// </summary>
    public static Result<List<T>> AggregateResults<T>(this IEnumerable<Result<T>> rs) where T : class {
        ResultBuilder<List<T>> results = new();
        List<T> v = new();
        foreach(var r in rs) {
            var o = r.UnwrapNested(results);
            if(o == null) {
                return results.Failure();
            }

            v.Add(o);
        }
        // An empty sequence completes with an empty list rather than a failure.
        return results.Complete(v);
    }

    public static Result<List<T>> AggregateResults<T>(this IEnumerable<ResultStruct<T>> rs) where T : struct {
        ResultBuilder<List<T>> results = new();
        List<T> v = new();
        foreach(var r in rs) {
            var o = r.UnwrapNested(results);
            if(!o.HasValue) {
                return results.Failure();
            }

            v.Add(o.Value);
        }
        return results.Complete(v);
    }
}
