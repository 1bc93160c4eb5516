/*
 * Struct-valued counterpart of the reference-typed result: it holds either a value or an error
 * list, and hands the value out through UnwrapNested or UnwrapOrPrintErrors. InvokeResult carries
 * a child process's exit code and command line.
 */
namespace dortevel;
public struct ResultStruct<T> where T : struct {
    private T? value {get; init;}

    public List<string>? Errors {get; init;}
    public bool HasErrors() => Errors != null && Errors.Count > 0;

    private ResultStruct(T? _value, List<string>? _errors) {
        value = _value;
        Errors = _errors;
    }

    public static ResultStruct<T> Success(T value) => new ResultStruct<T>(value, null);
    /// <summary>
    /// A failure keeps a null value, so both unwrap methods return null for it.
    /// </summary>
    public static ResultStruct<T> Failure(List<string> errors) => new ResultStruct<T>(default, errors);

    /// <summary>
    /// Unwraps the value of a Result<T>, returning default/null value, and appending a nested Result<T>.Errors
    /// status to its parent's error list.
    /// </summary>
    public T? UnwrapNested(ErrorHandler parentErrorHandler) {
        if(Errors != null) {
            parentErrorHandler.AppendErrors(Errors);
        }

        if(!HasErrors()) return value;
        
        return default;
    }

    /// <summary>
    /// Errors are written one per entry through Log.WriteLine, and the value is returned only when
    /// the error list is null or empty.
    /// </summary>
    public T? UnwrapOrPrintErrors() {
        if(Errors != null) {
            foreach(var e in Errors) {
                Log.WriteLine(e);
            }
        }

        if(!HasErrors()) return value;
        
        return default;
    }
}

/// <summary>
/// returnCode is the child's exit code, or -1 from InvokeClang when Clang could not be found.
/// </summary>
public struct InvokeResult {
    public int returnCode;
    public string? stdout;
    public string? stderr;
    public string? cmdline;
}
