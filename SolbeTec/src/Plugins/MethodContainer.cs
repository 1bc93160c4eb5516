using System;
using System.Reflection;

namespace SolbeTec.Plugins
{
    /// <summary>
    /// Wraps a plugin command method; parameterless methods get a bound delegate for fast calls,
    /// and all others go through reflection.
    /// </summary>
    public class MethodContainer : ICloneable
    {
        object m_Object = null;
        MethodInfo m_Method;

        CommandCall callback;
        CommandCall_NoReturn callback_noreturn;

        public object Object
        {
            get { return m_Object; }
            // Setting the object rebuilds the cached delegates, so they never stay bound to an old
            // target or method.
            set
            {
                callback = null;
                callback_noreturn = null;

                m_Object = value;
                if (m_Object == null)
                    return;

                // Only parameterless methods are bound as delegates; a method with parameters
                // always goes through Invoke.
                if (m_Method.GetParameters().Length == 0)
                {
                    if (m_Method.ReturnParameter.ParameterType == typeof(void))
                        callback_noreturn = (CommandCall_NoReturn)m_Method.CreateDelegate(typeof(CommandCall_NoReturn), m_Object);
                    else
                        callback = (CommandCall)m_Method.CreateDelegate(typeof(CommandCall), m_Object);
                }
            }
        }

        public MethodInfo SetMethod
        {
            get { return m_Method; }
            set
            {
                m_Method = value;
                // Reassigning the object rebuilds the delegates for the new method.
                Object = m_Object; // Set callbacks to null if necessary
            }
        }

        public MethodContainer(MethodInfo _method)
        {
            m_Method = _method;

            m_Object = null;
            callback = null;
            callback_noreturn = null;
        }

        /// <summary>
        /// The callbacks given here are used as they are and are not checked against the method.
        /// </summary>
        public MethodContainer(object _obj, MethodInfo _method, CommandCall _callback, CommandCall_NoReturn _callback_noreturn)
        {
            m_Object = _obj;
            m_Method = _method;

            callback = _callback;
            callback_noreturn = _callback_noreturn;
        }

        public object Call(params object[] _args)
        {
            // A cached delegate ignores _args completely.
            if (callback != null)
                return callback();
            else if (callback_noreturn != null)
            {
                callback_noreturn();
                return null;
            }

            // We need to wrap the last param in ParamArray manually, if this is a varags function
            // NOTE: ParameterInfo[x].GetCustomAttributes(typeof(ParamArrayAttribute), false).Length checks if a parameter is marked as ParamArray/varargs
            var parameters = m_Method.GetParameters();
            // Example: for M(int a, params object[] rest) called with (1, 2, 3), the arguments are
            // passed as (1, new object[]{2, 3}).
            if (parameters.Length > 0 &&
                parameters[(parameters.Length - 1)].GetCustomAttributes(typeof(ParamArrayAttribute), false).Length > 0 &&
                _args.Length >= parameters.Length - 1)
            {
                // Wrap varags (_args starts with index parameters.Length - 1) into a new array, and cast it to the correct type
                int firstVarArg = parameters.Length - 1;
                int varagsCount = _args.Length - firstVarArg;
                object[] final_params = new object[parameters.Length];

                Array.Copy(_args, final_params, firstVarArg); // Copy params before the vargs to the final array

                // The array takes the element type of the params parameter.
                Array varargs = Array.CreateInstance(parameters[firstVarArg].ParameterType.GetElementType(), varagsCount);
                Array.Copy(_args, firstVarArg, varargs, 0, varagsCount); // Copy the varags to a new array

                final_params[firstVarArg] = varargs; // Set the last param in the final params to the varargs

                _args = final_params; // Override the incoming _args with the newly wrapped params
            }

            // A static method runs here with a null object, because delegates are only built when
            // an object is set.
            return m_Method?.Invoke(m_Object, _args);
        }

        #region ICloneable
        object ICloneable.Clone()
        {
            return Clone();
        }

        public MethodContainer Clone()
        {
            // Uses the method-only constructor and then copies fields directly, so no delegates
            // are rebuilt.
            var newcopy = (MethodContainer)Activator.CreateInstance(typeof(MethodContainer), new object[] { m_Method });

            newcopy.m_Object = m_Object;

            newcopy.callback = callback;
            newcopy.callback_noreturn = callback_noreturn;

            return newcopy;
        }
        #endregion

    } // End MethodContainer
}
