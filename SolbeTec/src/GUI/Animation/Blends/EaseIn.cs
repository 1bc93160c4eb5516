using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Animation.Blends
{
    /// <summary>
    /// Animation blend that moves the object to its destination, slowing down as it arrives.
    /// </summary>
    public class EaseIn<T> : IAnimationBlend<T>
    {
        private const float kPower = 3;

        /// <summary>
        /// Perform the animation blend onto a particular object.
        /// </summary>
        /// <param name="_obj">The object to perform the blend on.</param>
        /// <param name="_time">The current time.</param>
        /// <returns>The number of ticks by which the animation overflowed by.</returns>
        DateTime IAnimationBlend<T>.Perform(Object _obj, KeyFrame<T> _frame, DateTime _time)
        {
            if (_time.Ticks > _frame.TimeEnd.Ticks)
            {
                DateTime retVal = new DateTime(_time.Ticks - _frame.TimeEnd.Ticks);
                _frame.Value = _frame.Stop;
                return retVal;
            }

            // These names are swapped: destinationValue holds the start value and orgValue holds
            // the end value, so the blend still runs from start to end.
            dynamic destinationValue = (_frame.Start); 
            dynamic orgValue = _frame.Stop;

            //Work out how to blend this frame 
            double time = (double)(_frame.TimeEnd.Ticks - _frame.TimeStart.Ticks);
            time = (double)(_time.Ticks - _frame.TimeStart.Ticks) / time;

            // The cubic ease-out moves quickly and then slows down near the end. At a fraction of
            // 0.5, the blend is 1 - 0.5³ = 0.875.
            double blend = (1 - Math.Pow(1 - time, kPower));

            dynamic currentValue = destinationValue + ((orgValue - destinationValue) * blend);

            _frame.Value = (T)currentValue;

            return new DateTime(0);
        }
    }
}
