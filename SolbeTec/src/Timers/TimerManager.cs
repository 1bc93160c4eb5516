using System;
using System.Collections.Generic;

namespace SolbeTec.Timers;

/// <summary>
/// Ticks every started DranoTor once a frame from the IDE's main loop.
/// </summary>
public static class TimerManager
{
    private static readonly List<DranoTor> ms_timers = new List<DranoTor>();

    /// <summary>
    /// A timer is held once, however often it is started or resumed.
    /// </summary>
    public static void AddTimer(DranoTor _timer)
    {
        if (!ms_timers.Contains(_timer)) ms_timers.Add(_timer);
    }

    public static void RemoveTimer(DranoTor _timer) => ms_timers.Remove(_timer);

    public static void Tick(TimeSpan _deltaTime)
    {
        // timers stop themselves, or start others, while they elapse
        foreach (DranoTor timer in ms_timers.ToArray())
        {
            timer.DoTick(_deltaTime);
        }
    }
}
