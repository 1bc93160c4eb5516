/*
 * Keyframe that moves one property of an object from a captured start toward a stop value, reading
 * and writing it through the get and set delegates. Init must run before the first Tick so that
 * Start holds the live value. Tick hands the frame to its blend, which writes the new value and
 * returns the time past TimeEnd, or a zero DateTime while the frame still runs.
 */
using System;
using System.Text;
using SolbeTec.GUI.Animation.Blends;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Animation
{
    public class AnimationKeyFrameException : Exception
    {
        public AnimationKeyFrameException(String _text) :
            base(String.Format("Error: {0}", _text))
        {
        }
    }

    public class KeyFrame<T> : IKeyFrame
    {
        public eTransition Transition { get; set; }

        public IAnimationBlend<T> BlendMethod = null;

        public T Start, Stop;

        public string Property { get; set; }

        public bool Relative { get; set; }

        public AnimationPropertyGetDelegate GetProperty { get; set; }

        public AnimationPropertySetDelegate SetProperty { get; set; }

        /// <summary>
        /// Each read calls the getter and each write calls the setter, so a value-type result is a
        /// copy that must be set back.
        /// </summary>
        public T Value { get { return (T)GetProperty(); } set { SetProperty(value); } }

        public object ActualObject
        {
            get;
            set;
        }

        public DateTime TimeStart
        {
            get;
            set;
        }

        public DateTime TimeEnd
        {
            get;
            set;
        }

        public KeyFrame(object _obj, T _stop, IAnimationBlend<T> _blend)
        {
            ActualObject = _obj;

            BlendMethod = _blend;

            Stop = _stop;
        }

        public void Init()
        {
            Type type = typeof(T);
            if (type.IsValueType)
            {
                Start = Value;

                if (Relative)
                {
                    // The stored Stop becomes an offset resolved at runtime through dynamic: Start
                    // 10 and Stop 5 give Stop 15.
                    Stop = (dynamic)Start + (dynamic)Stop;
                }
            }
            else if (type.GetInterface("ICloneable") != null) //every ReferenceType should probably implement ICloneable!
            {
                // Reference types get clones of the current value and of Stop; Relative is ignored
                // here.
                ICloneable cStart = (ICloneable)this.Value; Start = (T)cStart.Clone();

                ICloneable cStop = (ICloneable)this.Stop;
                Stop = (T)cStop.Clone();
            }
            else //otherwise throw exception...
            {
                throw new AnimationKeyFrameException(Language.GetString("Error_AnimBlendClone", type.ToString()));
            }
        }

        public DateTime Tick(DateTime _time)
        {
            return BlendMethod.Perform(ActualObject, this, _time);
        }
    }
}
