using System;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// A weak event that can sit in a field: a small struct around a shared WeakEvent, which is made
	/// by the constructor, or on first use when the field holds the default value.
	/// Supports += and -= like a normal event.
	/// </summary>
	public struct WeakEventStruct<T> where T : class
	{
		private WeakEvent<T> m_event;

		public WeakEventStruct()
		{
			m_event = new WeakEvent<T>();
		}

		private WeakEvent<T> Event => m_event ??= new WeakEvent<T>();

		public bool HasListeners => m_event != null && m_event.HasListeners;
		public bool HasNoListeners => !HasListeners;

		/// <summary>
		/// Adds a listener; the registration returned removes it again.
		/// </summary>
		public SystemWeakEventRegistration<T> DoEveryTime(T handler)
		{
			WeakEvent<T> e = Event;
			e.DoEveryTime(handler);
			return new SystemWeakEventRegistration<T>(() => e.Remove(handler));
		}

		public SystemWeakEventRegistration<T> DoOnce(T handler)
		{
			WeakEvent<T> e = Event;
			e.DoOnce(handler);
			return new SystemWeakEventRegistration<T>(() => e.Remove(handler));
		}
		public void DoFirst(T _delegate) => Event.DoFirst(_delegate);

		public bool Remove(T handler)
		{
			if (m_event == null || !m_event.HasListeners)
				return false;
			m_event.Remove(handler);
			return true;
		}

		/// <summary>
		/// Called from inside a listener: removes that listener from this event.
		/// </summary>
		public void RemoveThis()
		{
			T current = WeakDelegate<T>.ms_current?.GetDelegate();
			if (current != null)
				m_event?.Remove(current);
		}

		public void RemoveTarget(object _target) => m_event?.RemoveTarget(_target);
		public void ClearListeners() => m_event?.ClearListeners();

		public object Throw(params object[] args) => m_event?.Throw(args);

		public object ThrowInterrupt(Func<object, bool> _interruptDecision, params object[] _args) => m_event?.ThrowInterrupt(_interruptDecision, _args);

		public void TemporarilyDisableAndDo(Action _a)
		{
			if (m_event == null)
				_a();
			else
				m_event.TemporarilyDisableAndDo(_a);
		}

		public static WeakEventStruct<T> operator +(WeakEventStruct<T> _e, T _delegate)
		{
			_e.Event.DoEveryTime(_delegate);
			return _e;
		}

		public static WeakEventStruct<T> operator -(WeakEventStruct<T> _e, T _delegate)
		{
			_e.Remove(_delegate);
			return _e;
		}

		public static bool operator ==(WeakEventStruct<T> _a, WeakEventStruct<T> _b) => ReferenceEquals(_a.m_event, _b.m_event);
		public static bool operator !=(WeakEventStruct<T> _a, WeakEventStruct<T> _b) => !(_a == _b);
		public override bool Equals(object _obj) => _obj is WeakEventStruct<T> other && this == other;
		public override int GetHashCode() => m_event?.GetHashCode() ?? 0;
	}

	/// <summary>
	/// A weak event kept in a GMFieldList slot (GMFieldList.Bind): the event object is made only
	/// when the first listener is added, so objects with many seldom-used events stay small.
	/// </summary>
	public readonly struct WeakEventLazy<T> where T : class
	{
		private readonly GMFieldList m_fields;
		private readonly int m_fieldId;

		public WeakEventLazy(GMFieldList _fields, int _fieldId)
		{
			m_fields = _fields;
			m_fieldId = _fieldId;
		}

		private WeakEvent<T> Existing => m_fields?.CanDoWithoutObject<WeakEvent<T>>(m_fieldId);
		private WeakEvent<T> Needed => m_fields.NeedObject<WeakEvent<T>>(m_fieldId);

		public bool HasListeners => Existing?.HasListeners ?? false;
		public bool HasNoListeners => !HasListeners;

		public void DoEveryTime(T _delegate) => Needed.DoEveryTime(_delegate);
		public void DoOnce(T _delegate) => Needed.DoOnce(_delegate);

		public bool Remove(T _delegate)
		{
			WeakEvent<T> e = Existing;
			if (e == null || !e.HasListeners)
				return false;
			e.Remove(_delegate);
			return true;
		}

		public void RemoveThis()
		{
			T current = WeakDelegate<T>.ms_current?.GetDelegate();
			if (current != null)
				Existing?.Remove(current);
		}

		public void ClearListeners() => Existing?.ClearListeners();

		public object Throw(params object[] _args) => Existing?.Throw(_args);

		public object ThrowInterrupt(Func<object, bool> _interruptDecision, params object[] _args) => Existing?.ThrowInterrupt(_interruptDecision, _args);

		public static WeakEventLazy<T> operator +(WeakEventLazy<T> _e, T _delegate)
		{
			_e.DoEveryTime(_delegate);
			return _e;
		}

		public static WeakEventLazy<T> operator -(WeakEventLazy<T> _e, T _delegate)
		{
			_e.Remove(_delegate);
			return _e;
		}
	}
}
