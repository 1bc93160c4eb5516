/*
 * Holds two curried F# functions, each built once by the static constructor, that take a YYType
 * and then a list of BasicCSharpTree nodes and return one BasicCSharpTree.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static BasicCSharpTreeModule;
using static YYTypeModule;

namespace App.Diagnostics
{
    internal static class WriterFactories
    {
        internal static readonly FSharpFunc<YYType, FSharpFunc<FSharpList<BasicCSharpTree>, BasicCSharpTree>> WriteExact;
        internal static readonly FSharpFunc<YYType, FSharpFunc<FSharpList<BasicCSharpTree>, BasicCSharpTree>> WritePolymorphic;
        internal static int CallCount;

        static WriterFactories()
        {
            string name = "Write" + "Exact";
            // Each constructor receives the value that name holds at its call, so reusing the
            // variable below does not change this one's "WriteExact".
            WriteExact = new CSharpWriterCodeGenerator.NamedWriteFunctionFirst(name);
            name = "Write" + "Polymorphic";
            WritePolymorphic = new CSharpWriterCodeGenerator.NamedWriteFunctionSecond(name);
        }
    }
}
