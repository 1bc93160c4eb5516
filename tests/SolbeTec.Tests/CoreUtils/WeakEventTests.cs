/*
 * Checks the listener kinds of WeakEventStruct and the lazy events of GMFieldList. The listener
 * kinds are every-time listeners, once listeners, listeners that remove themselves with
 * RemoveThis, and registrations that remove only their own listener.
 */
using System;
using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	public class WeakEventTests
	{
		/// <summary>
		/// One event field per test instance, since xUnit makes a new instance for each test.
		/// </summary>
		private WeakEventStruct<Action<int>> m_event = new WeakEventStruct<Action<int>>();

		[Fact]
		public void OnceListenersFireOnceAndListenersCanRemoveThemselves()
		{
			int every = 0, once = 0, self = 0;
			m_event.DoEveryTime(v => every += v);
			m_event.DoOnce(v => once += v);
			m_event += v => { self += v; m_event.RemoveThis(); };

			m_event.Throw(1);
			m_event.Throw(10);

			// every sees 1 and then 10, 11 in all, while once and self saw only the first Throw.
			Assert.Equal(11, every);
			Assert.Equal(1, once);
			Assert.Equal(1, self);
			Assert.True(m_event.HasListeners);
			m_event.ClearListeners();
			Assert.False(m_event.HasListeners);
		}
	
		[Fact]
		public void RegistrationRemovesItsListenerOnly()
		{
			int a = 0, b = 0;
			var registration = m_event.DoEveryTime(v => a += v);
			m_event.DoEveryTime(v => b += v);

			m_event.Throw(1);
			Assert.True(registration.StillApplies);
			registration.Remove();
			m_event.Throw(10);

			Assert.False(registration.StillApplies);
			Assert.Equal(1, a);
			Assert.Equal(11, b);
		}

		[Fact]
		public void LazyEventInAFieldListIsMadeOnlyForTheFirstListener()
		{
			var fields = new GMFieldList();
			int sum = 0;
			// Throwing an unbound event returns null and leaves the field list empty.
			Assert.Null(fields.Bind<Action<int>>(3).Throw(1));
			Assert.True(fields.IsEmpty());

			fields.Bind<Action<int>>(3).DoEveryTime(v => sum += v);
			fields.Bind<Action<int>>(3).Throw(5);
			// Index 4 has no listeners, so sum gets only the 5 thrown at index 3.
			fields.Bind<Action<int>>(4).Throw(100);

			Assert.False(fields.IsEmpty());
			Assert.True(fields.Bind<Action<int>>(3).HasListeners);
			Assert.Equal(5, sum);
		}
	}
}
