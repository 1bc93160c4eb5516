/*
 * Parses a mode and a list of assembly paths from the command line, harvests types from those
 * assemblies, and runs either the reader or the writer C# code generator, writing each generated
 * line to standard output. ParseCommandLine splits the argument list, and Main checks the mode and
 * chooses full or stub output. The generator's result is stored in DebugCounters.PrimaryCount and
 * read back through processExitCode as the exit code. The two nested FSharpFunc classes wrap the
 * output function handed to each generator.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using App.Diagnostics;

[CompilationMapping(SourceConstructFlags.Module)]
public static class Program
{
    /// <summary>
    /// Returns the second element and the list after it only when the list has at least three
    /// elements; for [name; reader; a.dll] it gives Some(reader, [a.dll]), while [name; reader]
    /// gives None, which is null here.
    /// </summary>
    public static FSharpOption<Tuple<T, FSharpList<T>>> ParseCommandLine<T>(FSharpList<T> args)
    {
        if (args.TailOrNull is var tail && tail != null && tail.TailOrNull is var tailOfTail && tailOfTail != null)
        {
            var afterFirst = args.TailOrNull;
            var afterSecond = afterFirst.TailOrNull;
            var second = afterFirst.HeadOrDefault;
            // An empty afterSecond means no assembly paths were given, so the parse fails.
            if (afterSecond.TailOrNull != null)
            {
                return FSharpOption<Tuple<T, FSharpList<T>>>.Some(new Tuple<T, FSharpList<T>>(second, afterSecond));
            }
            return null;
        }
        else
        {
            return null;
        }
    }

    [CompilationMapping(SourceConstructFlags.Value)]
    public static int processExitCode => DebugCounters.PrimaryCount;

    /// <summary>
    /// Diagnostics MODE ASSEMBLY.dll...: harvests the [DataContract] types of the assemblies and
    /// writes C# code for them to standard output. MODE is reader, writer, reader-stubs or
    /// writer-stubs. Exits with the generator's result: 0, or 1 when the harvest failed.
    /// </summary>
    public static int Main(string[] argv)
    {
        // The list is laid out as the process's command line, program name first.
        var parsed = ParseCommandLine(FSharpList<string>.Cons(AppDomain.CurrentDomain.FriendlyName, ListModule.OfArray(argv)));
        string mode = parsed == null ? "" : parsed.Value.Item1;
        // A failed parse leaves mode empty and ends here, which is why parsed.Value below is never
        // reached on null.
        if (mode != "reader" && mode != "writer" && mode != "reader-stubs" && mode != "writer-stubs")
        {
            Console.Error.WriteLine("usage: Diagnostics reader|writer|reader-stubs|writer-stubs ASSEMBLY.dll...");
            return 2;
        }
        var harvest = TypeHarvesting.HarvestTypes(parsed.Value.Item2);
        var output = FuncConvert.FromAction<string>(Console.Out.WriteLine);
        var outputRequired = mode.EndsWith("-stubs") ? CSharpCodeGeneratorShared.OutputRequired.OutputStubCode : CSharpCodeGeneratorShared.OutputRequired.OutputFullCode;
        // Any mode starting with writer uses the writer generator; the result goes into the shared
        // counter that processExitCode reads back.
        DebugCounters.PrimaryCount = mode.StartsWith("writer")
            ? CSharpWriterCodeGenerator.GenerateWriterTo(new ForwardingStringHandler(output), outputRequired, harvest)
            : CSharpReaderCodeGenerator.GenerateReaderTo(new ForwardingStringAction(output), outputRequired, harvest);
        return processExitCode;
    }

    [Serializable]
    internal sealed class ForwardingStringAction : FSharpFunc<string, Unit>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, Unit> Handler;

        [DebuggerNonUserCode]
        internal ForwardingStringAction(FSharpFunc<string, Unit> handler)
        {
            this.Handler = handler;
        }

        /// <summary>
        /// Passes each generated string to the wrapped handler unchanged.
        /// </summary>
        public override Unit Invoke(string value)
        {
            return Handler.Invoke(value);
        }
    }

    [Serializable]
    internal sealed class ForwardingStringHandler : FSharpFunc<string, Unit>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, Unit> Handler;

        [DebuggerNonUserCode]
        internal ForwardingStringHandler(FSharpFunc<string, Unit> handler)
        {
            this.Handler = handler;
        }

        public override Unit Invoke(string value)
        {
            return Handler.Invoke(value);
        }
    }
}
