/*
 * Connects the debugger to an asset compiler that is loaded at run time by reflection, so GML
 * statements and expressions can be compiled into a MemoryStream and an int. Initialise must run
 * first: it loads the assembly, looks up four public static methods on GMAssetCompiler.Program and
 * wraps each one in a delegate. InitSession then starts a compiler session on a background task.
 * That task moves the shared SessionState from Unloaded through Loading to Loaded, or back to
 * Unloaded if loading fails. The compile methods call through only while the state is Loaded, and
 * QuitSession returns it to Unloaded. Failures are logged and swallowed, not thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GMDebug
{
    internal static class VMCompiler
    {
        /// <summary>
        /// Set only after loading the assembly and all four method lookups succeed, so a failed
        /// Initialise leaves it false and a later call tries again. A delegate can still be null
        /// here, because CreateDelegate returns null instead of throwing.
        /// </summary>
        private static bool m_bInitialised = false;

        private static Delegate m_initSessionDelegate;
        private static Delegate m_quitSessionDelegate;
        private static Delegate m_compileStatementDelegate;
        private static Delegate m_compileExpressionDelegate;

        private enum eSessionState
        {
            Unloaded,
            Loading,
            Loaded
        }

        private static eSessionState m_sessionState = eSessionState.Unloaded;
        private static object m_lock = new object();
        /// <summary>
        /// Every read and write takes m_lock, because InitSession's background task writes the
        /// state while other threads read it.
        /// </summary>
        private static eSessionState SessionState
        {
            get { lock (m_lock)
                {
                    return m_sessionState; 
                } }
            set { lock (m_lock)
                {
                    Console.WriteLine("SessionState->{0}", value);
                    m_sessionState = value;
                } }
        }
        public static void Initialise(string _assetCompilerExe)
        {
            if (!m_bInitialised)
            {
                try
                {
                    Log.WriteLine(eLog.Spam, "VMCompiler:Loading assembly {0}", _assetCompilerExe);

                    // GetType returns null when the type is absent. The next GetMethod call then
                    // throws, which lands in the catch below and leaves the class uninitialised.
                    Assembly assembly = Assembly.LoadFrom(_assetCompilerExe);
                    Type assetCompilerType = assembly.GetType("GMAssetCompiler.Program");

                    MethodInfo initSessionInfo = assetCompilerType.GetMethod("InitSession", BindingFlags.Static | BindingFlags.Public);
                    MethodInfo quitSessionInfo = assetCompilerType.GetMethod("QuitSession", BindingFlags.Static | BindingFlags.Public);
                    MethodInfo compileStatementInfo = assetCompilerType.GetMethod("CompileStatement", BindingFlags.Static | BindingFlags.Public);
                    MethodInfo compileExpressionInfo = assetCompilerType.GetMethod("CompileExpression", BindingFlags.Static | BindingFlags.Public);

                    m_initSessionDelegate = CreateDelegate(initSessionInfo);
                    m_quitSessionDelegate = CreateDelegate(quitSessionInfo);
                    m_compileStatementDelegate = CreateDelegate(compileStatementInfo);
                    m_compileExpressionDelegate = CreateDelegate(compileExpressionInfo);
                    

                    m_bInitialised = true;
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Spam, "VMCompiler:failed to initialise: {0}", e.Message);

                    if (e.InnerException != null)
                    {
                        Log.WriteLine(eLog.Spam, "InnerException : {0}", e.InnerException.Message);
                    }
                }
            }
        }

        public static void InitSession(string _projectFile)
        {
            Console.WriteLine("VMSession::InitSession");

            if (!m_bInitialised)
                return;

            // Only an Unloaded state starts a load, so a call made while Loading or Loaded does
            // nothing.
            if (SessionState == eSessionState.Unloaded)
            {
                SessionState = eSessionState.Loading;
                Stopwatch sw = Stopwatch.StartNew();
                // The session loads on the thread pool and this method returns at once. Callers
                // learn that it has finished by checking SessionLoaded.
                Task.Run(() =>
                {
                    try
                    {
                        // The current project is read when the task runs, not when InitSession was
                        // called.
                        GMProject project = ProjectManager.Current;
                        m_initSessionDelegate.DynamicInvoke(project, _projectFile);
                        
                        SessionState = eSessionState.Loaded;
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(eLog.Spam, "VMCompiler:InitSession failed: {0}", e.Message);

                        // DynamicInvoke wraps an exception thrown by the target method in a
                        // TargetInvocationException, so the inner exception carries the compiler's
                        // own message and stack trace.
                        if (e.InnerException != null)
                        {
                            Log.WriteLine(eLog.Spam, "InnerException : {0}", e.InnerException.Message);
                            Log.WriteLine(eLog.Spam, e.InnerException.StackTrace.ToString());
                        }

                        // Resetting to Unloaded lets a later InitSession try again.
                        SessionState = eSessionState.Unloaded;
                    }

                    sw.Stop();
                    var ms = sw.ElapsedMilliseconds;

                    Console.WriteLine("InitSession:{0} ms:{1}", SessionState, ms);
                });
            }
        }

        public static void QuitSession()
        {
            Console.WriteLine("VMSession::QuitSession");

            // A session that is still Loading is left alone, so the background task can still set
            // Loaded after this call.
            if (m_bInitialised && SessionState == eSessionState.Loaded)
            {
                try
                {
                    m_quitSessionDelegate.DynamicInvoke();
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Spam, "VMCompiler:QuitSession failed: {0}", e.Message);

                    if (e.InnerException != null)
                    {
                        Log.WriteLine(eLog.Spam, "InnerException : {0}", e.InnerException.Message);
                    }
                }
                // The state is reset even if the quit call threw, so a fresh InitSession can
                // start.
                SessionState = eSessionState.Unloaded;
            }
        }

        public static bool SessionLoaded { get { return SessionState == eSessionState.Loaded; } }
       
        public static KeyValuePair<MemoryStream, int> CompileStatement(string _name, string _statement, List<string> _locals, List<string> _globals)
        {
            // Callers get the pair (null, 0) when no session is loaded, when the delegate is
            // missing, or when the compile throws.
            KeyValuePair<MemoryStream, int> res = new KeyValuePair<MemoryStream, int>(null, 0);

            if (m_compileStatementDelegate != null && SessionLoaded)
            {
                try
                {
                    // The name gets a gml_Script_ prefix, so a _name of "watch1" is passed as
                    // "gml_Script_watch1". The result is unboxed from the object that
                    // DynamicInvoke returns.
                    res = (KeyValuePair<MemoryStream, int>)m_compileStatementDelegate.DynamicInvoke("gml_Script_" + _name, _statement, _locals, _globals);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Spam, "VMCompiler:CompileStatement failed : {0}", e.Message);

                    if (e.InnerException != null)
                    {
                        Log.WriteLine(eLog.Spam, "InnerException : {0}", e.InnerException.Message);
                    }
                }
            }

            return res;
        }

        public static KeyValuePair<MemoryStream, int> CompileExpression(string _name, string _expression, List<string> _locals, List<string> _globals)
        {
            KeyValuePair<MemoryStream, int> res = new KeyValuePair<MemoryStream, int>(null, 0);

            if (m_compileExpressionDelegate != null && SessionLoaded)
            {
                try
                {
                    // Works the same way as CompileStatement, but uses the expression delegate.
                    res = (KeyValuePair<MemoryStream, int>)m_compileExpressionDelegate.DynamicInvoke("gml_Script_" + _name, _expression, _locals, _globals);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Spam, "VMCompiler:CompileExpression failed : {0}", e.Message);

                    if (e.InnerException != null)
                    {
                        Log.WriteLine(eLog.Spam, "InnerException : {0}", e.InnerException.Message);
                    }
                }
            }

            return res;
        }

        private static Delegate CreateDelegate(MethodInfo method)
        {
            Delegate staticDelegate;
            try
            {
                // Any exception during binding is reported as a mismatch between the IDE and the
                // compiler version, and a null delegate is returned.
                staticDelegate = LateBinding.CreateDelegate(method);
                return staticDelegate;
            }
            catch 
            {
                Log.WriteLine(eLog.Default, "Wrong asset compiler version for this IDE");
                return null;
            }
            
        }
    }
}
