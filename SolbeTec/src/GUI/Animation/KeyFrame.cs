using SolbeTec.GUI.Animation.Blends;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using System;

namespace SolbeTec.GUI.Animation
{
  public class AnimationKeyFrameException : Exception
  {
    public AnimationKeyFrameException(string _text)
      : base(string.Format("Error: {0}", _text))
    {
    }
  }

  /// <summary>
  /// One step: moves a single property from Start to Stop between TimeStart and TimeEnd, through
  /// the blend.
  /// </summary>
  public class KeyFrame <T>
    : IKeyFrame
  {
    public eTransition Transition { get; set; }
    public string Property { get; set; }
    public bool Relative { get; set; }

    public AnimationPropertyGetDelegate GetProperty { get; set; }
    public AnimationPropertySetDelegate SetProperty { get; set; }

    public IAnimationBlend<T> BlendMethod;
    public object ActualObject { get; set; }
    public T Start;
    public T Stop;
    public T Value
    {
        // Reads and writes go through the delegates to the live property. The cast throws if the
        // getter returns a different type.
        get { return (T)GetProperty(); }
        set { SetProperty(value); }
    }

    public DateTime TimeStart { get; set; }
    public DateTime TimeEnd { get; set; }

    public KeyFrame(object _obj, T _stop, IAnimationBlend<T> _blend)
    {
      ActualObject = _obj;
      BlendMethod = _blend;
      Stop = _stop;
    }

    public void Init()
    {
      Type t = typeof(T);
      // For value types Start is a copy. Relative adds Stop to Start through dynamic, so T must
      // support +, or the call throws at run time. Relative has no effect for reference types.
      if (t.IsValueType)
      {
        Start = Value;
        if (Relative)
        {
          this.Stop = (dynamic)Start + (dynamic)Stop;
        }
      }
      else if (t.GetInterface("ICloneable") != null)
      {
        // Reference types must implement ICloneable. Start and Stop are kept as clones rather than
        // the live references.
        ICloneable startCloneable = (ICloneable)Value;
        Start = (dynamic)startCloneable.Clone();
        Stop = (dynamic)((ICloneable)Stop).Clone();
      }
      else
      {
        // Any other reference type cannot be animated and throws.
        throw new AnimationKeyFrameException(SolbeTec.Core.Utils.Language.GetString("Error_AnimBlendClone", t.ToString()));
      }
    }

    public DateTime Tick(DateTime _time)
    {
      // Returns the time past TimeEnd as a tick count, or DateTime(0) while the frame is still
      // running.
      return BlendMethod.Perform(ActualObject, this, _time);
    }
  }
}

namespace SolbeTec.GUI.Animation.Blends
{
    /* ColourLerp
     * @desc used to animate Colours
     */
    //Takes our generic type, which is the one we are animating
    public class ColourLerp<T> : IAnimationBlend<T>
    {
        /* Perform
         * @desc Interpolates between his values. Ticks the others.
         * @param  _obj   the object
         * @param  _frame   the keyframe (by ref)
         * @param  _time  the time elapsed
         */
        DateTime IAnimationBlend<T>.Perform(Object _obj, KeyFrame<T> _frame, DateTime _time)
        {
            // Past TimeEnd the property snaps to Stop and the overshoot is returned. For example,
            // TimeEnd at 1000 ticks and a time of 1250 returns 250 ticks. A time exactly at
            // TimeEnd falls through and blends at ratio 1.
            if (_time.Ticks > _frame.TimeEnd.Ticks)
            {
                DateTime extra = new DateTime(_time.Ticks - _frame.TimeEnd.Ticks);
                _frame.Value = _frame.Stop;
                return extra;
            }

        //Checks whether the objects colour class
        if (_frame is KeyFrame<Colour>)
        {
            // Only Colour frames blend. Any other T stays unchanged until the frame ends, when it
            // snaps to Stop.
            KeyFrame<Colour> keyframe = (KeyFrame<Colour>)(object)_frame;

            //Getting Colours
            Colour current = keyframe.Start;
            Colour dest = keyframe.Stop;

            //Acquire the time ratio
            //The ratio is a value between 0.0f and 1.0f
            // 0.0f = tick total is on TimeStart.Ticks
            // 1.0f = tick total is on TimeEnd.Ticks
            double tick_total = (double)keyframe.TimeEnd.Ticks - keyframe.TimeStart.Ticks; //Bah!
            // For example, a start at 0, an end at 1000 and a time of 250 give a ratio of 0.25.
            tick_total = ((double)_time.Ticks - keyframe.TimeStart.Ticks) / tick_total;
            // The channels are written into the object returned by Value, and SetProperty is not
            // called.
            Colour value = keyframe.Value;

            // CurrentColour = CurrentColour + (DestColour - CurrentColour) * Ratio

            value.redf = current.redf + (dest.redf - current.redf) * (float)tick_total;
            value.greenf = current.greenf + (dest.greenf - current.greenf) * (float)tick_total;
            value.bluef = current.bluef + (dest.bluef - current.bluef) * (float)tick_total;
            value.alphaf = current.alphaf + (dest.alphaf - current.alphaf) * (float)tick_total;

        }

      return new DateTime(0);  //Keyframe has not overflowed.
        }
    }

    /* EaseIn
     * @desc eases into keyframe
     */
    public class EaseIn<T> : IAnimationBlend<T>
    {
        /// <summary>
        /// The curve is 1-(1-x)^3, so a ratio of 0.5 gives 0.875: most of the change happens early.
        /// </summary>
        private const float kPower = 3f;

        /* Perform
         * @desc Interpolates between his values. Ticks the others.
         * @param  _obj   the object
         * @param  _frame   the keyframe (by ref)
         * @param  _time  the time elapsed
         */
        DateTime IAnimationBlend<T>.Perform(Object _obj, KeyFrame<T> _frame, DateTime _time)
        {
            if (_time.Ticks > _frame.TimeEnd.Ticks)
            {
                DateTime extra = new DateTime(_time.Ticks - _frame.TimeEnd.Ticks);
                _frame.Value = _frame.Stop;
                return extra;
            }

            double tick_total = (double)_frame.TimeEnd.Ticks - _frame.TimeStart.Ticks; //Bah!
            tick_total = ((double)_time.Ticks - _frame.TimeStart.Ticks) / tick_total;
            // 1-(1-x)^3 easeIn tween (0..1)
            double k = 1.0 - Math.Pow(1.0 - tick_total, kPower);

            // float, double, int and long use direct arithmetic. Any other T goes through dynamic
            // and needs +, - and * by double.
            if (!NumericBlend.TryApply(_frame, k))
            {
                dynamic startVal = _frame.Start;
                dynamic endVal = _frame.Stop;
                _frame.Value = (T)(startVal + (endVal - startVal) * k);
            }

            return new DateTime(0);  //Keyframe has not overflowed.
        }
    }

    /* Lerp
     * @desc Linearlry interpolates between the property's current value and the destination value. LeRP.
     */
    public class Lerp<T> : IAnimationBlend<T>
    {
        /* Perform
     * @desc Interpolates between his values. Ticks the others.
     * @param  _obj   the object
     * @param  _frame   the keyframe (by ref)
     * @param  _time  the time elapsed
     */
        DateTime IAnimationBlend<T>.Perform(Object _obj, KeyFrame<T> _frame, DateTime _time)
        {
            if (_time.Ticks > _frame.TimeEnd.Ticks)
            {
                DateTime extra = new DateTime(_time.Ticks - _frame.TimeEnd.Ticks);
                _frame.Value = _frame.Stop;
                return extra;
            }

            //Checks whether the objects colour class
            if (_frame is KeyFrame<Colour>)
            {
                KeyFrame<Colour> keyframe = (KeyFrame<Colour>)(object)_frame;

                //Getting Colours
                Colour current = keyframe.Start;
                Colour dest = keyframe.Stop;

                //Acquire the time ratio
                //The ratio is a value between 0.0f and 1.0f
                // 0.0f = tick total is on TimeStart.Ticks
                // 1.0f = tick total is on TimeEnd.Ticks
                double tick_total = (double)keyframe.TimeEnd.Ticks - keyframe.TimeStart.Ticks; //Bah!
                tick_total = ((double)_time.Ticks - keyframe.TimeStart.Ticks) / tick_total;

                // As with points below, the blended value is written into the object returned by
                // Value, not passed back through SetProperty.
                Colour value = keyframe.Value;

                // CurrentColour = CurrentColour + (DestColour - CurrentColour) * Ratio

                value.redf = current.redf + (dest.redf - current.redf) * (float)tick_total;
                value.greenf = current.greenf + (dest.greenf - current.greenf) * (float)tick_total;
                value.bluef = current.bluef + (dest.bluef - current.bluef) * (float)tick_total;
                value.alphaf = current.alphaf + (dest.alphaf - current.alphaf) * (float)tick_total;
            }
            else if (_frame is KeyFrame<point>)
            {
                KeyFrame<point> keyframe = (KeyFrame<point>)(object)_frame;

                //Getting values
                point current = keyframe.Start;
                point dest = keyframe.Stop;

                //Take the time ratio
                double tick_total = (double)keyframe.TimeEnd.Ticks - keyframe.TimeStart.Ticks; //Bah!
                tick_total = ((double)_time.Ticks - keyframe.TimeStart.Ticks) / tick_total;

                point value = keyframe.Value;

                // CurrentColour = CurrentColour + (DestColour - CurrentColour) * Ratio

                value.x = current.x + (dest.x - current.x) * (float)tick_total;
                value.y = current.y + (dest.y - current.y) * (float)tick_total;
            }
            else
            {
                //Take the time ratio
                double tick_total = (double)_frame.TimeEnd.Ticks - _frame.TimeStart.Ticks; //Bah!
                tick_total = ((double)_time.Ticks - _frame.TimeStart.Ticks) / tick_total;

                // Same numeric fast path as EaseIn, with the plain linear ratio.
                if (!NumericBlend.TryApply(_frame, tick_total))
                {
                    dynamic startVal = _frame.Start;
                    dynamic endVal = _frame.Stop;
                    _frame.Value = (T)(startVal + (endVal - startVal) * tick_total);
                }
            }

            return new DateTime(0);  //Keyframe has not overflowed.
        }
    }
}
