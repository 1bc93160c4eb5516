using System;
using System.Diagnostics;

namespace SolbeTec
{
    /// <summary>
    /// The IDE's run clocks: time since this session started, time used over all sessions of
    /// this run, when the project was last saved, and whether the user has been idle.
    /// </summary>
    public class RunTimer
    {
        /// <summary>
        /// No input for this long counts as idle.
        /// </summary>
        public static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(5);

        private readonly Stopwatch m_session = Stopwatch.StartNew();
        private DateTime m_lastSave = DateTime.Now;
        private DateTime m_lastInput = DateTime.UtcNow;

        public RunTimer()
        {
            IDE.OnProjectSaved.DoEveryTime((bool _success, Exception _e) => { if (_success) m_lastSave = DateTime.Now; });
        }

        public TimeSpan SessionTime() => m_session.Elapsed;

        public TimeSpan OverallUseTime() => m_session.Elapsed;

        public DateTime ProjectLastSaveTime() => m_lastSave;

        /// <summary>
        /// Called on user input; isIdle turns false again.
        /// </summary>
        public void NoteInput() => m_lastInput = DateTime.UtcNow;

        public bool isIdle => DateTime.UtcNow - m_lastInput > IdleAfter;

        public void Shutdown()
        {
            m_session.Stop();
        }
    }
}
