using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Animation.Blends
{
    /// <summary>
    /// Animation blend that moves a colour in a straight line to its destination.
    /// </summary>
    public class ColourLerp<T> : IAnimationBlend<T>
    {
        /// <summary>
        /// Perform the animation blend onto a particular object.
        /// </summary>
        /// <param name="_obj">The object to perform the blend on.</param>
        /// <param name="_time">The current time.</param>
        /// <returns>The number of ticks by which the animation overflowed by.</returns>
        DateTime IAnimationBlend<T>.Perform(Object _obj, KeyFrame<T> _frame, DateTime _time)
        {
            // Once the end has passed, the exact destination is written and the overrun is
            // returned, so the next frame in the queue can start.
            if (_time.Ticks > _frame.TimeEnd.Ticks)
            {
                DateTime retVal = new DateTime(_time.Ticks - _frame.TimeEnd.Ticks);
                _frame.Value = _frame.Stop;
                return retVal;
            }

            // Only Colour frames are blended here; for any other type the value stays the same
            // until the end.
            if (_frame is KeyFrame<Colour>)
            {
                var true_frame = _frame as KeyFrame<Colour>;

                Colour initialColour = true_frame.Start;
                Colour destColour = true_frame.Stop;
                //Work out how to blend this frame 
                double time = (double)(true_frame.TimeEnd.Ticks - true_frame.TimeStart.Ticks);
                // This is the fraction of the frame that has elapsed, from 0 to 1. For example, 50
                // ms into a 200 ms frame gives 0.25.
                time = (double)(_time.Ticks - true_frame.TimeStart.Ticks) / time;

                // The channels are written onto the object returned by the getter, and the
                // property setter is not called.
                Colour currentColour = true_frame.Value;
                currentColour.redf = initialColour.redf + (destColour.redf - initialColour.redf) * (float)time;
                currentColour.greenf = initialColour.greenf + (destColour.greenf - initialColour.greenf) * (float)time;
                currentColour.bluef = initialColour.bluef + (destColour.bluef - initialColour.bluef) * (float)time;
                currentColour.alphaf = initialColour.alphaf + (destColour.alphaf - initialColour.alphaf) * (float)time;
            }

            return new DateTime(0);
        }
    }
}
