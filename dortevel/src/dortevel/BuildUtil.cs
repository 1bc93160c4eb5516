using System.Runtime.InteropServices;
using System.Diagnostics;

namespace dortevel;

   /// <summary>
   /// This class represents a (LLVM/clang) target triple. Clang uses this internally (often named "Triple")
   /// to decide how to compile for the various architectures, as it essentially tells the compiler what
   /// machine it is compiling for.
   ///
   /// A triple usually comes in the form:
   /// 
   ///    <arch> "-" <vendor> "-" <os> "-" <environment>
   ///
   /// where environment is optional.
   ///
   /// So for example, to compile for a MacOS M1/2, it would be:
   ///     aarch64-apple-darwin
   ///     
   /// to compile for x86-64 Linux:
   ///     x86_64-unknown-linux-gnu
   ///     
   ///  and for x86-64 Windows
   ///     x86_64-pc-windows-msvc
   /// </summary>
   public class BuildUtil {
      /// <summary>
      /// This represents a build triple. This holds the OS, architecture and vendor.
      /// For more information, see https://clang.llvm.org/docs/CrossCompilation.html#target-triple
      /// </summary>
      public class BuildTriple
      {
         public string arch = String.Empty;
         public string vendor = String.Empty;
         public string sys = String.Empty;
         public string abi = String.Empty;

         /// <summary>
         /// Gets and parses the build triple for the current system.
         /// </summary>
         public static BuildTriple GetBuildTriple()
         {
            // Only Arm64 and X64 are mapped; any other architecture leaves arch empty, so ToString
            // then starts with a dash.
            BuildTriple triple = new();

            var arch = RuntimeInformation.OSArchitecture;
            if(arch == Architecture.Arm64) {
               triple.arch = "aarch64";
            } else if(arch == Architecture.X64) {
               triple.arch = "x86_64";
            }

             // On a host that is none of Windows, Linux or OSX every field but arch stays empty,
             // giving e.g. "x86_64-" from ToString.
             if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
               triple.vendor = "pc";
               triple.sys = "windows";
               triple.abi = "msvc";
            } else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
               triple.vendor = "unknown";
               triple.sys = "linux";
               triple.abi = "gnu";
            } else if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
               // Darwin gets no abi, so ToString yields the three-part form
               // "aarch64-apple-darwin".
               triple.vendor = "apple";
               triple.sys = "darwin";
            }
               
            return triple;
         }

         /// <summary>
         /// This parses a build triple in string form.
         /// </summary>
         /// <param name="targetTripleString">a &lt;arch&gt;-&lt;vendor&gt;-&lt;os&gt;-&lt;?environment&gt; triple.</param>
         /// <returns>Will return a new BuildTriple if parsed, otherwise the existing one for this host machine if invalid.</returns>
         public static BuildTriple Parse(string targetTripleString)
         {
            BuildTriple triple = new();
            // Splitting on '-' means an arch or os that itself contains a dash changes the token
            // count and falls back to the host triple.
            var tokens = targetTripleString.Split('-');
            if(tokens.Length is not (3 or 4)) {
               Log.WriteLine("Unknown triple {0}. Using default for this host: {1}", targetTripleString, GetBuildTriple());
               return GetBuildTriple();
            }

            triple.arch = tokens[0];
            triple.vendor = tokens[1];
            triple.sys = tokens[2];
            // A three-part triple stores an empty abi, which ToString then omits.
            triple.abi = tokens.Length == 4 ? tokens[3] : "";

            return triple;
         }

         public override string ToString()
         {
             // Vendor and abi are skipped when empty, but sys is always written, so an empty sys
             // still leaves a trailing dash.
             string str = arch ?? "";
             if(!String.IsNullOrEmpty(vendor)) {
                str += $"-{vendor}";
             }

             str += $"-{sys}";
             
             if(!String.IsNullOrEmpty(abi)) {
                str += $"-{abi}";
             }

             return str;
         }
      }
      
      /// <summary>
      /// Invoke the Clang compiler (usually Clang++ on Linux and MacOS, and Clang-CL on Windows)
      /// </summary>
      public static async Task<InvokeResult> InvokeClang(bool verbose = false, string pathToClang = "", params string[] clang_args) {
         InvokeResult result = new();
         // An empty path means "search PATH"; a path that is given is used as is and never checked
         // for existence.
         var path = pathToClang;
         if(String.IsNullOrEmpty(path)) {
            path = PathUtil.GetPathToProgram(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "clang-cl": "clang++");
            if(String.IsNullOrEmpty(path)) {
               Log.WriteError("Could not find Clang in PATH!");
               // -1 marks "Clang not found" without starting a process, so callers cannot tell it
               // apart from a compiler that itself returned -1.
               result.returnCode = -1;
               return result;
            }
         }
         // The padding spaces keep "-v" apart from both the program path in cmdline and the first
         // real argument.
         string verbose_string = verbose ? " -v " : "";
         result.cmdline = path + verbose_string + String.Join(" ", clang_args);
         // Each argument is passed on its own, so an argument containing a space stays whole.
         var invokeInfo = new ProcessStartInfo(path);
         if(verbose) {
            invokeInfo.ArgumentList.Add("-v");
         }
         foreach(var arg in clang_args) {
            invokeInfo.ArgumentList.Add(arg);
         }
         invokeInfo.CreateNoWindow = false;
         invokeInfo.UseShellExecute = false;
         invokeInfo.RedirectStandardOutput = true;
         invokeInfo.RedirectStandardError = true;
         
         Process proc = new Process();
         proc.StartInfo = invokeInfo;
         if(verbose) {
            Log.WriteLine("---------------------------------------------------------------------------------------------------------");
            Log.WriteLine(result.cmdline);
         }

         proc.Start();
         // Handlers are attached after Start but before BeginOutputReadLine, which is what begins
         // raising the events, so no line is lost.
         proc.OutputDataReceived += (object sender, DataReceivedEventArgs args1) => {
            if(!String.IsNullOrEmpty(args1.Data)) {
               Log.WriteLine(args1.Data);
            }
         };

         // Stderr goes to the normal log rather than WriteError, so compiler diagnostics appear
         // interleaved with stdout in one stream.
         proc.ErrorDataReceived += (object sender, DataReceivedEventArgs args1) => {
            if(!String.IsNullOrEmpty(args1.Data)) {
               Log.WriteLine(args1.Data);
            }
         };

         proc.BeginOutputReadLine();
         proc.BeginErrorReadLine();
            
         await proc.WaitForExitAsync();

         result.returnCode = proc.ExitCode;
         proc.Dispose();
         return result;
      }
   }
