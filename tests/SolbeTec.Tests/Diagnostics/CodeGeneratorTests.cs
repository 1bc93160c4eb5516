/*
 * Runs the Diagnostics code generator as a child process on small model assemblies and checks what
 * it prints. Each test compiles a model source to a DLL in its own temp folder and runs the
 * generator with a mode and that path. It then asserts on the exit code and the generated text,
 * and compiles the text together with the model and the JSON library source to show that it
 * builds. The last test feeds a model that breaks the generator's rules and expects the error
 * exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace SolbeTec.Tests.Diagnostics
{
	/// <summary>
	/// The code generator (024) run from its Main on small assemblies of [DataContract] classes
	/// that the tests compile.
	/// </summary>
	public class CodeGeneratorTests
	{
		/// <summary>
		/// The model covers what readers and writers must handle: a renamed member (tint), an enum,
		/// a list and an array, a nested contract class, an abstract base with a type tag property,
		/// and a subclass with its own tag and GMSCVersion 2, which show up in the generated code
		/// as "circle" and 2.
		/// </summary>
		const string Model = @"
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace GMSCLibrary
{
	public class GMSCTypeTagAttribute : System.Attribute { }
	public abstract class GMSCDeserialiserBase { }
}
namespace Shapes
{
	public enum Colour { Red, Green }
	[DataContract] public class Drawing
	{
		[DataMember] public string Title { get; set; }
		[DataMember] public List<Shape> Shapes { get; set; }
		[DataMember(Name = ""tint"")] public Colour Tint;
		[DataMember] public int[] Sizes { get; set; }
		[DataMember] public Layer Top { get; set; }
		[DataContract] public class Layer { [DataMember] public string Name { get; set; } }
	}
	[DataContract] public abstract class Shape
	{
		[GMSCLibrary.GMSCTypeTag] public virtual string Kind => null;
		[DataMember] public double X { get; set; }
	}
	[DataContract] public class Circle : Shape
	{
		public const int GMSCVersion = 2;
		[GMSCLibrary.GMSCTypeTag] public override string Kind => ""circle"";
		[DataMember(IsRequired = false)] public double R { get; set; }
	}
}";

		// Stand-in for the JSON library the generated code calls: the members it calls, doing nothing.
		const string JsonLibrary = @"
using System;
using System.Collections.Generic;
namespace GMSCJsonLibrary
{
	public struct RecordHeader { public bool IsJsonNull, IsTagged; public int Version; public bool IsTag(string tag) => IsTagged; }
	public class GMSCJsonReader
	{
		public GMSCJsonReader(string name, byte[] fileImage, GMSCLibrary.GMSCDeserialiserBase context) { }
		public object UserNotes, LinkingActions, VersionChangePoints;
		public GMSCLibrary.GMSCDeserialiserBase UserDeserialisationContext;
		public RecordHeader Header() => default;
		public bool IsJsonNull() => false;
		public void ArrayStart() { }
		public bool IsArrayEnd() => true;
		public bool ExpectPropertyName(string name) => true;
		public bool IsPropertyName(string name) => true;
		public void ObjectEnd() { }
		public Exception ParseFailException(string message) => new Exception(message);
	}
	public class GMSCFileParseResult<T> { public GMSCFileParseResult(byte[] f, T tree, object n, object l, object v, GMSCLibrary.GMSCDeserialiserBase c) { } }
	public class GMSCJsonWriter
	{
		public GMSCJsonWriter(string name, object root) { }
		public byte[] FileImage => null;
		public void StartRecord() { }
		public void EndRecord() { }
		public void WriteNull() { }
		public void NamedField(string name) { }
		public void WriteTag(string tag) { }
		public void WriteVersion(int version) { }
		public void WriteTagAndVersion(string tag, int version) { }
		public void Array<T>(IEnumerable<T> items, Action<T> write) { }
		public Exception WriteFailException(string message) => new Exception(message);
	}
	public static class BasicTypesFunctions
	{
		public static void Read<T>(GMSCJsonReader rdr, out T value) { value = default; }
		public static void Write<T>(GMSCJsonWriter wtr, ref T value) { }
	}
}";

		/// <summary>
		/// Takes every trusted platform assembly found in the folder of the assembly that defines
		/// object, so compilations see the runtime's own libraries but not the test's.
		/// </summary>
		static readonly MetadataReference[] References = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))
			.Split(Path.PathSeparator)
			.Where(p => p.StartsWith(Path.GetDirectoryName(typeof(object).Assembly.Location)))
			.Select(p => MetadataReference.CreateFromFile(p))
			.ToArray();

		/// <summary>
		/// Compiles into a library in memory; callers either emit it or only read its diagnostics.
		/// </summary>
		static CSharpCompilation Compile(string name, params string[] sources)
		{
			return CSharpCompilation.Create(name, sources.Select(s => CSharpSyntaxTree.ParseText(s)), References,
				new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
		}

		/// <summary>Builds the model into a folder of its own.</summary>
		static string BuildModel(string name, string source)
		{
			// A GUID folder per model keeps the DLLs of different tests apart.
			string dir = Path.Combine(Path.GetTempPath(), "codegen-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string path = Path.Combine(dir, name + ".dll");
			var result = Compile(name, source).Emit(path);
			// Fails with the compiler's diagnostics if the model itself does not build.
			Assert.True(result.Success, string.Join("\n", result.Diagnostics));
			return path;
		}

		/// <summary>Runs the generator as its own process, as the README starts it.</summary>
		static (int exit, string text) Run(params string[] args)
		{
			// UseShellExecute is off, as redirecting output requires.
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
			// The generator's DLL sits in the test output folder, and ArgumentList passes each
			// argument as it is, so paths need no quoting.
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Diagnostics.dll"));
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			using Process process = Process.Start(start);
			// Output is read to the end before waiting, so a full pipe cannot stall the child
			// process.
			string text = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, text);
		}

		static void AssertCompiles(string generated)
		{
			// Only errors fail the test; warnings in the generated code are allowed.
			var errors = Compile("Generated", Model, JsonLibrary, generated).GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error);
			Assert.Empty(errors);
		}

		[Fact]
		public void ReaderCodeIsGeneratedAndCompiles()
		{
			// The arguments are the mode followed by the model path.
			var (exit, code) = Run("reader", BuildModel("ShapesForReader", Model));
			Assert.Equal(0, exit);
			Assert.Contains("public static void ParseFile(byte[] fileImage, GMSCLibrary.GMSCDeserialiserBase userContext, out GMSCFileParseResult<Shapes.Drawing> result)", code);
			Assert.Contains("else if (header.IsTag(\"circle\"))", code);
			Assert.Contains("if (rdr.IsPropertyName(\"tint\"))", code);
			Assert.Contains("if (rdr.IsPropertyName(\"R\"))", code);
			Assert.Contains("out Shapes.Drawing.Layer result)", code);
			AssertCompiles(code);
		}

		[Fact]
		public void WriterCodeIsGeneratedAndCompiles()
		{
			var (exit, code) = Run("writer", BuildModel("ShapesForWriter", Model));
			Assert.Equal(0, exit);
			Assert.Contains("public static byte[] WriteFile(Shapes.Drawing tree)", code);
			// Circle's tag and its GMSCVersion of 2 are written together.
			Assert.Contains("wtr.WriteTagAndVersion(\"circle\", 2);", code);
			Assert.Contains("WritePolymorphic(wtr, ref v);", code);
			AssertCompiles(code);
		}

		[Fact]
		public void StubsAreEntryPointsOnlyAndCompile()
		{
			string model = BuildModel("ShapesForStubs", Model);
			// The same model DLL serves both stub modes.
			foreach (string mode in new[] { "reader-stubs", "writer-stubs" })
			{
				var (exit, code) = Run(mode, model);
				Assert.Equal(0, exit);
				Assert.Contains("throw new NotImplementedException();", code);
				Assert.DoesNotContain("Exact(", code);
				AssertCompiles(code);
			}
		}

		[Fact]
		public void HarvestFailureGivesTheErrorExitAndAFileThatCannotCompile()
		{
			// Each class breaks one rule: a step-through class with two members, a private field,
			// a property with only a getter, an internal class, and two subclasses that share the
			// tag "same".
			const string broken = @"
using System.Runtime.Serialization;
namespace GMSCLibrary
{
	public class GMSCTypeTagAttribute : System.Attribute { }
	public class GMSCStepThroughAttribute : System.Attribute { }
}
namespace Broken
{
	[DataContract, GMSCLibrary.GMSCStepThrough] public class Pair { [DataMember] public int A; [DataMember] public int B; }
	[DataContract] public class Secret { [DataMember] int hidden; }
	[DataContract] public class Holder { [DataMember] public string Name { get; } }
	[DataContract] internal class Hidden { [DataMember] public int N { get; set; } }
	[DataContract] public class Scene { [DataMember] public Base Item { get; set; } }
	[DataContract] public abstract class Base { [GMSCLibrary.GMSCTypeTag] public virtual string Kind => null; }
	[DataContract] public class A : Base { [GMSCLibrary.GMSCTypeTag] public override string Kind => ""same""; }
	[DataContract] public class B : Base { [GMSCLibrary.GMSCTypeTag] public override string Kind => ""same""; }
}";
			var (exit, text) = Run("writer", BuildModel("Broken", broken));
			Assert.Equal(1, exit);
			// The output opens with #error, so a file written from it cannot compile, and it lists
			// each problem as a comment line.
			Assert.StartsWith("#error Compilation failed:", text);
			Assert.Contains("// [DataMember] property error: Setter method needed (public) for 'Broken.Holder' property 'Name'.", text);
			Assert.Contains("// Public access needed for type 'Broken.Hidden'.", text);
			Assert.Contains("// Duplicate type tag value 'same' in the hierarchy of 'Broken.Base'.", text);
			Assert.Contains("// Class 'Broken.Pair' is marked [GMSCStepThrough] but must have one serialisable property only.", text);
			Assert.Contains("// [DataMember] field error: Field must be public for 'Broken.Secret' field 'hidden'.", text);
		}
	}
}
