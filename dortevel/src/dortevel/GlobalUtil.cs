/*
 * Utilities for logging, finding programs on PATH, walking sequences with one element of
 * lookahead, and running child processes. Log routes text to sinks set by SetOutputs, falling back
 * to the console until they are set. The process helpers in SysUtil echo the command line and the
 * child's output through Log, so output lands wherever the sinks point. PathUtil.GetPathToProgram
 * is what BuildUtil.InvokeClang uses to locate the compiler.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace dortevel;
public static class Log {
    private static Action<string>? OutWrite;
    private static Action<string>? ErrWrite;

    public static void SetOutputs(Action<string> _outWrite, Action<string> _errWrite) {
        OutWrite = _outWrite;
        ErrWrite = _errWrite;
    }

    /// <summary>
    /// With no format arguments the text is written as is, so braces in child-process output are
    /// not read as format placeholders; sinks get an added "\n" because, unlike Console.WriteLine,
    /// they do not end the line themselves.
    /// </summary>
    public static void WriteLine(string _s, params object[] _a) {
        if(OutWrite == null) {
            if(_a == null || _a.Length == 0) {
                Console.Out.WriteLine(_s);
                return;
            }

            Console.Out.WriteLine(_s, _a);
            return;
        }

        if(_a == null || _a.Length == 0) {
            OutWrite(_s + "\n");
            return;
        }

        OutWrite(string.Format(_s, _a) + "\n");
    }

    /// <summary>
    /// Same routing as WriteLine, but through the error sink or Console.Error.
    /// </summary>
    public static void WriteError(string _s, params object[] _a) {
        if(ErrWrite == null) {
            if(_a == null || _a.Length == 0) {
                Console.Error.WriteLine(_s);
                return;
            }

            Console.Error.WriteLine(_s, _a);
            return;
        }

        if(_a == null || _a.Length == 0) {
            ErrWrite(_s + "\n");
            return;
        }
        
        ErrWrite(string.Format(_s, _a) + "\n");
    }
}

public class PathUtil {
    public static readonly string BINARY_SUFFIX = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : String.Empty;

    /// <summary>
    /// Only '.' and '-' become underscores, so "my-file.cpp" gives "my_file_cpp"; spaces and other
    /// characters are kept.
    /// </summary>
    public static string ConvertFilenameToFunctionIdentifier(string filename) {
        foreach(var c in new[] { '.', '-' }) {
            filename = filename.Replace(c, '_');
        }

        return filename;
    }

    /// <summary>
    /// Returns the full path of the first PATH directory that holds the program, or an empty string
    /// if PATH is unset or no directory matches.
    /// </summary>
    public static string GetPathToProgram(string binaryName) {
        var paths = Environment.GetEnvironmentVariable("PATH");
        if(String.IsNullOrEmpty(paths)) {
            return String.Empty;
        } 

        // Directories are checked in PATH order, so with PATH "/usr/bin:/usr/local/bin" a clang++
        // in /usr/bin wins; on Windows ".exe" is appended before checking.
        var result = paths.Split(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':').Where(s => File.Exists(Path.Combine(s, binaryName + BINARY_SUFFIX))).FirstOrDefault();

        if(String.IsNullOrEmpty(result)) {
            return String.Empty;
        }

        return Path.Combine(result, binaryName + BINARY_SUFFIX);
    }
}

public static class PeekableStreamExtension {
    public static PeekableStream<T> AsPeekableStream<T>(this IEnumerable<T> i) => new PeekableStream<T>(i);
}

/// <summary>
/// The constructor moves the enumerator to the first element, so it.Current is always the next
/// unread element while hasNext is true.
/// </summary>
public class PeekableStream<T> {
     private IEnumerator<T> it {get; init;}
     private bool hasNext;
     public PeekableStream(IEnumerable<T> e) {
         it = e.GetEnumerator();
         hasNext = it.MoveNext();
     }

     private T Next() {
        var ret = it.Current;
        hasNext = it.MoveNext();
        return ret;
     }

     /// <summary>
     /// Looks at the next element without consuming it; at the end it gives default and false.
     /// </summary>
     public bool TryPeek(out T v) {
         if(hasNext) {
            v = it.Current;
         } else {
            v = default(T)!;
         }

         return hasNext;
     }

     public bool TryNext(out T v) {
         if(hasNext) {
            v = Next();
            return true;
         }
         
         v = default(T)!;
         return false;
     }

     /// <summary>
     /// Consumes the next element only when the condition accepts it; otherwise nothing is consumed
     /// and the same element can be tried again.
     /// </summary>
     public bool TryNext(Func<T, bool> condition, out T v) {
         if(hasNext && condition(it.Current)) {
            v = Next();
            return true;
         }
         
         v = default(T)!;
         return false;
     }
}

public class SysUtil {
    /// <summary>
    /// This takes a program and arguments to run, blocking until its completion.
    /// </summary>
    public static InvokeResult InvokeProgram(string path, bool verbose = false, params string[] args) {
        InvokeResult result = new();
        result.cmdline = path + " " + String.Join(" ", args);
        
        // The command line is always logged here, and logged again after the separator when
        // verbose is set.
        Log.WriteLine(result.cmdline ?? "");
        // Each argument is passed on its own, so an argument containing a space stays whole.
        var invokeInfo = new ProcessStartInfo(path, args);
        invokeInfo.CreateNoWindow = false;
        invokeInfo.UseShellExecute = false;
        invokeInfo.RedirectStandardOutput = true;
        invokeInfo.RedirectStandardError = true;
        
        using Process proc = new Process();
        proc.StartInfo = invokeInfo;
        if(verbose) {
            Log.WriteLine("---------------------------------------------------------------------------------------------------------");
            Log.WriteLine(result.cmdline);
        }

        // Handlers are attached after Start but before BeginOutputReadLine and BeginErrorReadLine,
        // which is when reading begins, so no lines are missed; stderr lines also go through
        // Log.WriteLine.
        proc.Start();
        proc.OutputDataReceived += (object sender, DataReceivedEventArgs args1) => {
            if(!String.IsNullOrEmpty(args1.Data)) {
               Log.WriteLine(args1.Data);
            }
         };

         proc.ErrorDataReceived += (object sender, DataReceivedEventArgs args1) => {
            if(!String.IsNullOrEmpty(args1.Data)) {
               Log.WriteLine(args1.Data);
            }
         };

         proc.BeginOutputReadLine();
         proc.BeginErrorReadLine();

        proc.WaitForExit();

        // Only returnCode and cmdline are filled in; stdout and stderr stay null because the
        // output is passed to Log instead.
        result.returnCode = proc.ExitCode;
        proc.Dispose();
        return result;
    }

    /// <summary>
    /// Blocking function that runs a shell command and returns its exit status.
    /// </summary>
    public static int RunShellCommand(string path, string args, bool verbose = true) {
        using(Process proc = new Process()) {
            proc.StartInfo.WorkingDirectory = path;
            // On Windows this runs cmd.exe /C "args"; elsewhere /usr/bin/env bash -c "args", so
            // args is a single shell command line run in the directory given by path.
            proc.StartInfo.FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "cmd.exe" : "/usr/bin/env";
            proc.StartInfo.Arguments = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? $"/C \"{args}\"" : $"bash -c \"{args}\"";

            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            
            // When verbose is off the streams are not redirected, so the child writes straight to
            // this process's console.
            if(verbose) {
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
            }


            Log.WriteLine(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
            proc.Start();
            if(verbose) {
                proc.OutputDataReceived += (object sender, DataReceivedEventArgs args1) => {
                    if(!String.IsNullOrEmpty(args1.Data)) {
                    Log.WriteLine(args1.Data);
                    }
                };

                proc.ErrorDataReceived += (object sender, DataReceivedEventArgs args1) => {
                    if(!String.IsNullOrEmpty(args1.Data)) {
                    Log.WriteLine(args1.Data);
                    }
                };

                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
            }

            proc.WaitForExit();

            return proc.ExitCode;
        }
    }

    /// <summary>
    /// Runs a shell command and returns its exit status as well as redirecting its output.
    /// </summary>
    public static (int, string) RunShellCommandGetOutput(string path, string args, bool verbose = true) {
        using(Process proc = new Process()) {
            proc.StartInfo.WorkingDirectory = path;
            proc.StartInfo.FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "cmd.exe" : "/usr/bin/env";
            proc.StartInfo.Arguments = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? $"/C \"{args}\"" : $"bash -c \"{args}\"";

            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            
            proc.StartInfo.RedirectStandardOutput = true;

            Log.WriteLine(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
            proc.Start();
            // Standard output is read to the end before WaitForExit; standard error is not
            // redirected, so it is not part of the returned string.
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            if(verbose) {
                Log.WriteLine(output);
            }
            return (proc.ExitCode, output);
        }
    }

    /// <summary>
    /// Sets a given file/directory's permissions on POSIX systems and nothing on Windows.
    /// </summary>
    public static int SetTargetPermissions(string target, bool read, bool write, bool execute, bool verbose = true) {
        // Windows is a no-op that reports success as exit code 0 without starting any process.
        if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            return 0;
        }
        
        using(Process proc = new Process()) {
            // The flags make an additive chmod mode, for example read and execute give "+rx";
            // ArgumentList keeps a target path with spaces as one argument.
            var rd = read ? "r" : "";
            var wr = write ? "w" : "";
            var ex = execute ? "x" : "";

            proc.StartInfo.FileName = "chmod";
            proc.StartInfo.ArgumentList.Add($"+{rd}{wr}{ex}");
            proc.StartInfo.ArgumentList.Add(target);

            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.UseShellExecute = false;
            
            proc.StartInfo.RedirectStandardOutput = true;

            Log.WriteLine(proc.StartInfo.FileName + " " + String.Join(" ", proc.StartInfo.ArgumentList));
            proc.Start();
            proc.WaitForExit();

            string output = proc.StandardOutput.ReadToEnd();
            if(verbose) {
                Log.WriteLine(output);
            }
            return proc.ExitCode;
        }
    }
}
