/*
 * Counts auto-repeat steps from elapsed time, using delays that a style can set through StyleName.
 */
using SolbeTec.GUI.Styles;
using System;

namespace SolbeTec.GUI.Utils
{
    public class AutoRepeater
    {
        [CSS("start_delay", "The delay before auto repeat will begin in milliseconds")] public int StartDelay { get; set; }
        [CSS("repeat_delay", "The delay between auto repeats in milliseconds")] public int RepeatDelay { get; set; }

        [CSSFlags(eCSSFlags.StyleName)]
        public string StyleName
        {
            get { return m_styleName; }
            set
            {
                // Assigning a style name applies the style at once, which can overwrite the delays
                // given to the constructor.
                m_styleName = value;
                StyleManager.Set(this, value);
            }
        }
        private string m_styleName = "";

        private int m_timer = 0;
        private int m_repeats = 0;



        public AutoRepeater(int _startDelay, int _repeatDelay)
        {
            StartDelay = _startDelay;
            RepeatDelay = _repeatDelay;
        }

        public void Reset()
        {
            m_timer = 0;
            m_repeats = 0;
        }

        public int Update(TimeSpan _deltatime)
        {
            // Only whole milliseconds are added per call, so a 16.7 ms frame adds 16.
            m_timer += (int)Math.Floor(_deltatime.TotalMilliseconds);

            int repeat = 0;
            // Example with StartDelay 500 and RepeatDelay 100: at 650 ms, repeat is 1 + 150/100 =
            // 2, so 2 is returned. 50 ms later it is 3, and 1 is returned. RepeatDelay must be
            // nonzero once the timer passes StartDelay, and a StartDelay of 0 gives no initial
            // step.
            if (m_timer > StartDelay)
            {
                if (StartDelay > 0) repeat = 1;
                repeat += (m_timer - StartDelay) / RepeatDelay;
            }

            int capture = repeat - m_repeats;
            m_repeats = repeat;
            return capture;
        }
    }
}
