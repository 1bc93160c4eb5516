/*
 * Wraps a DateTime read from the local clock, either the current time or a time a given number of
 * seconds ahead; negative seconds give a past time.
 */
using System;

namespace Core.CoreOS.Library
{
    public class AtomicDateTime
    {
        public readonly DateTime DateTime;

        public AtomicDateTime(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        public static AtomicDateTime Now
        {
            get => new AtomicDateTime(DateTime.Now);
        }
        public static AtomicDateTime InFuture(double seconds)
        {
            return new(DateTime.Now.AddSeconds(seconds));
        }
    }
}
