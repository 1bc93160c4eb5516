/*
 * Blends a keyframe's value from Start to Stop along a logistic S-curve, rescaled so elapsed
 * fractions 0 and 1 land exactly on 0 and 1. Numeric types go through NumericBlend.TryApply, and
 * other types fall back to dynamic arithmetic.
 */
using System;

namespace SolbeTec.GUI.Animation.Blends
{
    public class SCurveInterpolation<T> :
        IAnimationBlend<T>
    {
        private const float kSteepness = 10.0f;
        private const float kMax       = 1.0f;
        private const float kMidpoint  = 0.5f;

        private static readonly double kMin          = CalculatePointOnCurve(0.0f);
        /// <summary>
        /// With steepness 10 and midpoint 0.5 the raw curve only spans about 0.0067 to 0.9933, so
        /// NormaliseResult subtracts kMin and divides by this range; raw 0.5 stays 0.5.
        /// </summary>
        private static readonly double kRange        = CalculatePointOnCurve(1.0f) - kMin;
        private static readonly double kInverseRange = 1.0 / kRange;

        DateTime IAnimationBlend<T>.Perform( object _obj, KeyFrame<T> _frame, DateTime _time )
        {
            if ( _time.Ticks > _frame.TimeEnd.Ticks )
            {
                // Once past the end, the value snaps to Stop and the overshoot is returned as a
                // tick count held in a DateTime.
                DateTime remaining = new DateTime( _time.Ticks - _frame.TimeEnd.Ticks );
                _frame.Value       = _frame.Stop;
                return remaining;
            }

            double t            = _frame.TimeEnd.Ticks - _frame.TimeStart.Ticks;
            double tNomralised  = ( _time.Ticks - _frame.TimeStart.Ticks ) / t;

            double result       = CalculatePointOnCurve( tNomralised );
            result              = NormaliseResult( result );

            if ( !NumericBlend.TryApply( _frame, result ) )
            {
                dynamic start = _frame.Start;
                dynamic stop  = _frame.Stop;

                dynamic v = start + ( ( stop - start ) * result );
                    
                _frame.Value = (T)v;
            }

            // Zero ticks means no time was left over.
            return new DateTime(0);
        }

        public static double CalculatePointOnCurve( double _t )
        {
			return 1.0 / ( 1.0 + Math.Exp(-kSteepness * (_t - kMidpoint) ) );
        }

        public static double NormaliseResult( double _result )
        {
            return (_result - kMin) * kInverseRange;
        }
    }
}
