using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.Timers;

/// <summary>
/// Timer driven by TimerManager; Time and Duration are in milliseconds, since DoTick adds the
/// frame's TotalMilliseconds.
/// </summary>
public class DranoTor
{
    public delegate void TimerElapsed();
    
    public WeakEventStruct<TimerElapsed> OnElapse = new WeakEventStruct<TimerElapsed>();
    public float Duration { get; set; }
    public float Time { get; private set; }
    public bool Repeats { get; set; }
    public bool IsTicking { get; private set; }
    public object Tag { get; set; }

    public DranoTor() { }
    public DranoTor(bool _repeat) { Repeats = _repeat; }
    public DranoTor(bool _repeat, float _duration, TimerElapsed _onElapse = null) : this(_repeat)
    {
        if (_onElapse != null) OnElapse.DoEveryTime(_onElapse);
        Duration = _duration;        
    }

    public void Start()
    {
        IsTicking = true;
        TimerManager.AddTimer(this);
    }

    public void Pause()
    {
        IsTicking = false;
        TimerManager.RemoveTimer(this);
    }

    public void Resume()
    {
        IsTicking = true;
        TimerManager.AddTimer(this);
    }

    /// <summary>
    /// Unlike Pause, this also zeroes Time, so a later Start begins a full period.
    /// </summary>
    public void Stop()
    {
        IsTicking = false;
        Time = 0;
        TimerManager.RemoveTimer(this);
    }

    /// <summary>
    /// Only clears elapsed time; ticking state and registration with the manager stay as they were.
    /// </summary>
    public void Reset() => Time = 0;

    internal void DoTick(TimeSpan _deltaTime)
    {
        // A negative Duration never fires; a zero Duration with Repeats fires once per tick, as
        // subtracting zero never drops Time below it.
        if (IsTicking == false || Duration < 0) return;
     
        Time += (float)_deltaTime.TotalMilliseconds;
        
        // It is possible, but perhaps wrong, for the timer to trigger more than once in a single frame.
        // It would take a very large frame or a very short timer duration to happen.
        //
        // It may be appropriate to change this while(..) to a simple if(..) in case someone can't believe this is possible
        // and is trying to debug weird situations.
        // However I prefer this in case the correct count of triggers is required.
        while (Time >= Duration)
        {
            if (OnElapse.HasListeners)
            {
                OnElapse.Throw();
            }

            // A one-shot timer stops after its first trigger, which also zeroes Time and removes
            // it from the manager.
            if (Repeats == false)
            {
                Stop();
                break;
            }
            // Carrying the remainder keeps the period exact, e.g. Duration 100 and Time 250 fires
            // twice and leaves 50.
            if (Duration == 0) { Time = 0; break; }
            Time-= Duration;
        }
    }
}
