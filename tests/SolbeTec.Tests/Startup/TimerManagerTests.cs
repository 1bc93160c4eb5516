/*
 * Drives timers from TimerManager.Tick, the way the main loop does, to check repeating and
 * one-shot behaviour.
 */
using System;
using SolbeTec.Timers;
using Xunit;

namespace SolbeTec.Tests.Startup
{
	public class TimerManagerTests
	{
		[Fact]
		public void MainLoopTickElapsesStartedTimersAndOneShotsStop()
		{
			int repeats = 0, once = 0;
			var repeating = new DranoTor(true, 100, () => repeats++);
			var oneShot = new DranoTor(false, 100, () => once++);
			repeating.Start();
			oneShot.Start();
			oneShot.Resume();

			TimerManager.Tick(TimeSpan.FromMilliseconds(250));
			TimerManager.Tick(TimeSpan.FromMilliseconds(250));
			repeating.Stop();
			TimerManager.Tick(TimeSpan.FromMilliseconds(250));

			// Two 250 ms ticks make 500 ms, which is five 100 ms intervals; the third tick comes
			// after Stop and adds nothing. The one-shot fires once and stops.
			Assert.Equal(5, repeats);
			Assert.Equal(1, once);
			Assert.False(oneShot.IsTicking);
		}
	}
}
