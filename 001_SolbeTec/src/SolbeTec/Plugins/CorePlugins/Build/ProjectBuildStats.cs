/*
 * Keeps the elapsed build times for each platform key and an average per key derived from them.
 * Only the raw lists are serialized, under the name "times". The averages are rebuilt whenever a
 * different dictionary is assigned or UpdateAvg is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [DataContract]
    class ProjectBuildStats
    {
        private Dictionary<string, List<TimeSpan>> m_elapsedTimes;

        /// <summary>
        /// This is not a data member, so it is never read from serialized data and is always
        /// recomputed from ElapsedTimes.
        /// </summary>
        public Dictionary<string, TimeSpan> AvgElapsedTime { get; private set; }

        [DataMember(Name = "times")]
        public Dictionary<string, List<TimeSpan>> ElapsedTimes
        {
            get { return m_elapsedTimes;}
            set
            {
                // Dictionary equality is reference equality, so assigning the same instance skips
                // recomputation even if its lists changed; call UpdateAvg in that case.
                if (Equals(m_elapsedTimes, value))
                {
                    return;
                }
                m_elapsedTimes = value;
                UpdateAvg();
            }
        }

        public void UpdateAvg(string _platform = null)
        {
            // Created on first use because no constructor or initializer sets it.
            if (AvgElapsedTime == null)
            {
                AvgElapsedTime = new Dictionary<string, TimeSpan>();
            }

            if (_platform == null)
            {
                if (m_elapsedTimes == null || m_elapsedTimes.Count <= 0)
                    return;

                foreach (KeyValuePair<string, List<TimeSpan>> kpair in ElapsedTimes)
                {
                    // The average in milliseconds is truncated to whole milliseconds: 1000 and
                    // 1501 give 1250.5, stored as 1250 ms. A key whose list is empty makes Average
                    // throw InvalidOperationException.
                    AvgElapsedTime[kpair.Key] = new TimeSpan(0, 0, 0, 0,
                        (int) kpair.Value.Average(_span => _span.TotalMilliseconds));
                }
            }
            else
            {
                // _platform must already be a key of the elapsed-times dictionary. Only that one
                // average is refreshed, and the other keys keep their values.
                if (m_elapsedTimes != null && m_elapsedTimes.Count > 0)
                {
                    AvgElapsedTime[_platform] = new TimeSpan(0, 0, 0, 0,
                        (int) m_elapsedTimes[_platform].Average(_span => _span.TotalMilliseconds));
                }
            }
        }
    }
}
