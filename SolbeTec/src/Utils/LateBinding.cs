using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SolbeTec.Core.Utils;

namespace SolbeTec.Utils
{
    /// <summary>
    /// Helper functions to assist with calling dlls via the sandbox method (created non-linked so we can load using
    /// correct correct calling conventions)
    /// </summary>
    public static class LateBinding
    {
        /// <summary>
        /// create a delegate from a methodinfo
        /// </summary>
        /// <param name="method">method</param>
        /// <returns>Delegate</returns>
        public static Delegate CreateDelegate(MethodInfo method)
        {
            try
            {
                // The delegate type is the parameter types followed by the return type, e.g. (int,
                // string) returning bool gives Func<int, string, bool>, and a void return gives an
                // Action.
                List<Type> args = method.GetParameters().Select(p => p.ParameterType).ToList();
                args.Add(method.ReturnType);
                // No target is bound and no instance parameter is added, so only static methods
                // fit this signature.
                return Delegate.CreateDelegate(Expression.GetDelegateType(args.ToArray()), method);
            }
            catch (Exception ex)
            {
                YYDebug.PrintException("Failed to late-bind method info", ex);
                throw;
            }
        }

    }
}
