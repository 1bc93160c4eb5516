using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Animation.Blends
{
    /// <summary>
    /// Animation blend that moves the object in a straight line to its destination.
    /// </summary>
    public class Lerp<T> : IAnimationBlend<T>
    {
        /// <summary>
        /// Perform the animation blend onto a particular object.
        /// </summary>
        /// <param name="_obj">The object to perform the blend on.</param>
        /// <param name="_frame">The frame that is currently being run.</param>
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

            // Colour is blended per field on the current value; a point's blend is handed to the
            // setter, as its getter may build a new point each time.
            if (_frame is KeyFrame<Colour>)
            {
                var true_frame = _frame as KeyFrame<Colour>;

                Colour initialColour = true_frame.Start;
                Colour destColour = true_frame.Stop;
                //Work out how to blend this frame 
                double time = true_frame.TimeEnd.Ticks - true_frame.TimeStart.Ticks;
                time = (double)(_time.Ticks - true_frame.TimeStart.Ticks) / time;

                Colour currentColour = true_frame.Value;
                currentColour.redf = initialColour.redf + (destColour.redf - initialColour.redf) * (float)time;
                currentColour.greenf = initialColour.greenf + (destColour.greenf - initialColour.greenf) * (float)time;
                currentColour.bluef = initialColour.bluef + (destColour.bluef - initialColour.bluef) * (float)time;
                currentColour.alphaf = initialColour.alphaf + (destColour.alphaf - initialColour.alphaf) * (float)time;
            }
            else
            {
                if (_frame is KeyFrame<point>)
                {
                    KeyFrame<point> true_frame = _frame as KeyFrame<point>;

                    point orgValue = true_frame.Start;
                    point destValue = true_frame.Stop;
                    //Work out how to blend this frame 
                    double time = true_frame.TimeEnd.Ticks - true_frame.TimeStart.Ticks;
                    time = (double)(_time.Ticks - true_frame.TimeStart.Ticks) / time;

                    point currentValue = true_frame.Value;
                    currentValue.x = orgValue.x + (destValue.x - orgValue.x) * (float)time;
                    currentValue.y = orgValue.y + (destValue.y - orgValue.y) * (float)time;
                    true_frame.Value = currentValue;
                }
                else
                {
                    // These names are swapped: destinationValue is the start value and orgValue is
                    // the end value.
                    dynamic destinationValue = (_frame.Start); 
                    dynamic orgValue = _frame.Stop;

                    //Work out how to blend this frame 
                    double time = _frame.TimeEnd.Ticks - _frame.TimeStart.Ticks;
                    time = (double)(_time.Ticks - _frame.TimeStart.Ticks) / time;

                    // dynamic arithmetic requires T to support subtraction, addition and
                    // multiplication by a double.
                    dynamic currentValue = destinationValue + ((orgValue - destinationValue) * time);

                    _frame.Value = (T)currentValue;
                }
            }

            return new DateTime(0);
        }
    }
}
