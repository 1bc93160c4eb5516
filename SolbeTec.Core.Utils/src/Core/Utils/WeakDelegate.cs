using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Called when a listener throws while a weak event is being raised.
	/// </summary>
	public delegate void WeakDelegateException(Exception _e);

	/// <summary>
	/// Where exceptions thrown by weak event listeners go; without a handler they are rethrown.
	/// </summary>
	public static class WeakDelegateExceptionHandler
	{
		private static WeakDelegateException ms_handler;

		public static void InitialiseHandler(WeakDelegateException _handler)
		{
			ms_handler = _handler;
		}

		internal static bool Handle(Exception _e)
		{
			WeakDelegateException handler = ms_handler;
			if (handler == null)
				return false;
			handler(_e);
			return true;
		}
	}

	/// <summary>
	/// A delegate whose target is held weakly, so a listener does not keep its owner alive.
	/// Compiler-made closures are held strongly as well, as nothing else references them.
	/// </summary>
	[DebuggerDisplay("{WeakDelegateDebugDisplay}")]
	public sealed class WeakDelegate<T> where T : class
	{
		/// <summary>
		/// The listener being invoked on this thread, so a listener can remove itself.
		/// </summary>
		[ThreadStatic]
		internal static WeakDelegate<T> ms_current;

		/// <summary>
		/// Null for a static method.
		/// </summary>
		public readonly WeakReference Reference;
		public readonly MethodInfo Method;
		private readonly object m_strongTarget;

		public WeakDelegate(T _delegate)
		{
			Delegate d = _delegate as Delegate ?? throw new ArgumentException("WeakDelegate needs a delegate", nameof(_delegate));
			Method = d.Method;
			if (d.Target != null)
			{
				Reference = new WeakReference(d.Target);
				if (d.Target.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false))
					m_strongTarget = d.Target;
			}
		}

		public bool IsAlive => Reference == null || Reference.IsAlive;

		/// <summary>
		/// Builds a strong delegate again, or null when the target has gone.
		/// </summary>
		public T GetDelegate()
		{
			if (Reference == null)
				return Delegate.CreateDelegate(typeof(T), Method) as T;
			object target = Reference.Target;
			if (target == null)
				return null;
			return Delegate.CreateDelegate(typeof(T), target, Method) as T;
		}

		public object Invoke(params object[] _args)
		{
			object target = null;
			if (Reference != null)
			{
				target = Reference.Target;
				if (target == null)
					return null;
			}

			WeakDelegate<T> previous = ms_current;
			ms_current = this;
			try
			{
				return Method.Invoke(target, _args);
			}
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				if (!WeakDelegateExceptionHandler.Handle(e.InnerException))
					ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				return null;
			}
			finally
			{
				ms_current = previous;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public string WeakDelegateDebugDisplay
		{
			get
			{
				string owner = Reference == null ? "static" : (Reference.Target?.GetType().Name ?? "(collected)");
				return owner + "." + Method.Name;
			}
		}
	}
}
