using System;
using System.Collections.Generic;
using System.Collections;
using SolbeTec.GUI.Animation.Blends;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using System.Reflection;

namespace SolbeTec.GUI.Animation
{
    /// <summary>
    /// Holds information on how an object should be animated.
    /// </summary>
    public class AnimationSequence
    {  
        /// <summary>
        /// A dictionary of property lookups. Required for performance reasons in certain circumstances.
        /// </summary>
        private static Dictionary<Type, PropertyInfo[]> PropertyLookup;

        /// <summary>
        /// The method used to find the property.
        /// </summary>
        /// <param name="_obj">The object type to find the property in.</param>
        /// <param name="_prop">The property to find.</param>
        /// <returns>A PropertyInfo that represent the property.</returns>
        private PropertyInfo FindProperty(Object _obj, String _prop)
        {
            // The lookup is created lazily and shared by every sequence, so each object type is
            // reflected over only once.
            if (PropertyLookup == null)
            {
                PropertyLookup = new Dictionary<Type, PropertyInfo[]>();
            }

            // The cache key is the runtime type, so subclasses get their own entry that includes
            // their added properties.
            Type objType = _obj.GetType();
            PropertyInfo[] foundInfo = null;
            if (!PropertyLookup.TryGetValue(objType, out foundInfo))
            {
                foundInfo = objType.GetProperties();
                PropertyLookup.Add(objType, foundInfo);
            }

            // Lookup is an exact, case-sensitive name match; if no property matches, null is
            // returned and the caller stops building that queue.
            foreach (PropertyInfo info in foundInfo)
            {
                if (info.Name == _prop)
                    return info;
            }
            return null;
        }

        /// <summary>
        /// The method used to get the correct generic to use in an animation.
        /// </summary>
        /// <param name="_transition">The type of transition required.</param>
        /// <param name="_PropertyType">The type that is being animated.</param>
        /// <returns>A Type of the required generic.</returns>
        private static Type GetGenericBlendClass(eTransition _transition, Type _PropertyType)
        {
            // Any transition without its own case falls back to a straight lerp.
            Type generic;
            switch (_transition)
            {
                case eTransition.Lerp:
                    generic = typeof(Lerp<>);
                    break;

                case eTransition.ColourLerp:
                    generic = typeof(ColourLerp<>);
                    break;

                case eTransition.SCurve:
                    generic = typeof(SCurveInterpolation<>);
                    break;

                case eTransition.EaseIn:
                    generic = typeof(EaseIn<>);
                    break;

                default:
                    generic = typeof(Lerp<>);
                    break;
            }
            return generic;
        }

        /// <summary>
        /// An array of queues of all keyframes associated with this sequence.
        /// </summary>
        public Queue<IKeyFrame>[] Frames;

        /// <summary>
        /// A callback that is called when the sequence finishes.
        /// </summary>
        public AnimationComplete pCallback;

        /// <summary>
        /// A callback that is called whenever the clock ticks.
        /// </summary>
        public AnimationTick pTick;

        /// <summary>
        /// The object being animated by this sequence. 
        /// </summary>
        public Object pObject;

        /// <summary>
        /// The priority this animation sequence has.
        /// </summary>
        public eAnimationTier Tier = eAnimationTier.Transition;

        /// <summary>
        /// Creates a new animation sequence.
        /// </summary>
        /// <param name="_obj">The object being animated.</param>
        /// <param name="_store">The sequence stored in disk to initialize this sequence.</param>
        /// <param name="_callback">Called on completion of the animation.</param>
        /// <param name="_tick">Called whenever the clock ticks.</param>
        public AnimationSequence(Object _obj, AnimationSequenceStorage _store, AnimationComplete _callback, AnimationTick _tick = null)
        {
            this.pObject = _obj;
            this.pCallback = _callback;
            this.pTick = _tick;

            // Custom helpers supply their own getter and setter delegates by name, so they are
            // animated without reflection.
            var isCustomAnimation = _obj is AnimationHelper;
            if (isCustomAnimation)
            {
                (_obj as AnimationHelper).AnimSequence = this;
            }

            // Each inner list of the storage becomes one queue, and all queues run side by side
            // during a tick.
            int length = _store.Frames.Count;
            this.Frames = new Queue<IKeyFrame>[length];

            Queue<IKeyFrame> newQueue = null;

            // Every queue starts at the same instant, so parallel tracks stay aligned.
            DateTime queueStart = DateTime.Now;
            for (int j = 0; j < length; j++)
            {
                List<KeyFrameStorage> keyFrames = _store.Frames[j];
                Frames[j] = null;
                newQueue = null;
                newQueue = new Queue<IKeyFrame>();

                DateTime start = queueStart;

                // The time is cumulative across the queue, and each frame's end is its start plus
                // its own duration. For durations 100 and 200 with a start of T, the frames
                // end at T+100 and at T+300.
                long time = 0;
                for (int i = 0; i < keyFrames.Count; i++)
                {
                    KeyFrameStorage store = keyFrames[i];

                    String propName = store.Property;
                    String destProperty = store.DestinationProperty;

                    object propDestination = null;
                    Type propType = typeof(Object);
                    AnimationPropertyGetDelegate getProperty = null; AnimationPropertySetDelegate setProperty = null; AnimationPropertyGetDelegate getDestProperty = null;

                    if (isCustomAnimation)
                    {
                        (_obj as AnimationHelper).GetProperties.TryGetValue(propName, out getProperty);
                        (_obj as AnimationHelper).SetProperties.TryGetValue(propName, out setProperty);

                        // A property that can't be read or written ends this queue at this frame;
                        // earlier frames are kept and later ones are dropped.
                        if (getProperty == null || setProperty == null)
                            break;

                        // The runtime type of the current value decides which generic blend and
                        // key frame are built.
                        propType = getProperty().GetType();
                        if (!String.IsNullOrEmpty(destProperty)) //we have a dynamic destination. We try to find it...
                        {
                            (_obj as AnimationHelper).GetProperties.TryGetValue(destProperty, out getDestProperty);
                        }
                    }
                    else
                    {
                        var prop = FindProperty(_obj, propName);

                        // Both an accessor for reading and one for writing are needed, because the
                        // frame reads the start value and writes each blended value.
                        if (prop == null || prop.GetMethod == null || prop.SetMethod == null)
                            break;

                        var tempGet = prop.GetMethod;
                        propType = tempGet.ReturnType;
                        // The accessor is captured in a local so the delegate keeps the one found
                        // now and does not repeat the lookup.
                        getProperty = new AnimationPropertyGetDelegate(() => tempGet.Invoke(_obj, null));
                        setProperty = new AnimationPropertySetDelegate((_value) => { prop.SetMethod.Invoke(_obj, new object[] { _value }); });

                        var destProp = !String.IsNullOrEmpty(destProperty) ? FindProperty(_obj, destProperty) : null;
                        if (destProp != null)
                        {
                            getDestProperty = new AnimationPropertyGetDelegate(() => destProp.GetMethod.Invoke(_obj, null));
                        }
                    }

                    // A dynamic destination is read once, here at build time, and is not re-read
                    // while the frame runs.
                    if (getDestProperty != null) //we do have a destination. We try to pull it...
                    {
                        var dest = getDestProperty();
                        propDestination = dest == null ? null : (dest.GetType() == propType ? dest : StyleManager.ConvertToType(propType, dest));
                    }

                    // A null from the destination property falls back to the stored fixed
                    // destination.
                    if (propDestination == null)
                    {
                        propDestination = store.Destination.GetType() == propType ? store.Destination : StyleManager.ConvertToType(propType, store.Destination);
                    }

                    // The blend and frame are closed over the property's type, so Start, Stop and
                    // the blend all share one T.
                    var blend = Activator.CreateInstance(GetGenericBlendClass(store.Transition, propType).MakeGenericType(propType));
                    var newFrame = (IKeyFrame)Activator.CreateInstance(typeof(KeyFrame<>).MakeGenericType(propType), _obj, propDestination, blend);

                    newFrame.GetProperty = getProperty;
                    newFrame.SetProperty = setProperty;
                    newFrame.Property = propName;
                    // The frames are chained, so each one begins where the previous one ended.
                    newFrame.TimeStart = start;
                    time += store.Time;
                    newFrame.TimeEnd = newFrame.TimeStart.AddMilliseconds(store.Time);
                    start = newFrame.TimeEnd;
                    newFrame.Transition = store.Transition;
                    newFrame.Relative = store.Relative;

                    // Only the first frame captures its start value now; later frames initialise
                    // when they are reached, so they start from the value the frame before them
                    // left.
                    if (i == 0)
                    {
                        newFrame.Init();
                    }

                    newQueue.Enqueue(newFrame);

                }
                // A queue that gets no frames stays null and is treated as already finished by
                // Tick.
                if (newQueue.Count > 0)
                {
                    Frames[j] = newQueue;
                }

            }
        }

        /// <summary>
        /// Tick this clock.
        /// </summary>
        /// <param name="_time">The time to tick to.</param>
        /// <returns>True if animation is finished, otherwise false.</returns>
        public bool Tick(DateTime _time)
        {
            // The animation is finished only when every queue slot is null.
            bool retVal = true;
            int length = Frames.Length;
            for (int j = 0; j < length; j++)
            {
                bool RunNow = false;
                Queue<IKeyFrame> FrameQueue = Frames[j];
                if (FrameQueue != null)
                {
                    retVal = false;
                    // A queue can hold several frames, so the loop keeps going while frames
                    // overrun, and one large time step can finish several frames in a single tick.
                    IKeyFrame CurrentFrame = FrameQueue.Peek();
                    while (!RunNow)
                    {
                        DateTime dt = CurrentFrame.Tick(_time);
                        if (pTick != null)
                        {
                            pTick();
                        }
                        // A non-zero result means the frame passed its end and has already written
                        // its Stop value.
                        if (dt.Ticks != 0)
                        {
                            FrameQueue.Dequeue();
                            if (FrameQueue.Count == 0)
                            {
                                // Clearing the slot marks this queue done for this tick and for
                                // every later one.
                                Frames[j] = null;
                                RunNow = true;
                                continue;
                            }
                            CurrentFrame = FrameQueue.Peek();
                            // The next frame captures its start from the value the finished frame
                            // just wrote.
                            CurrentFrame.Init();
                        }
                        else
                        {
                            RunNow = true;
                        }

                    }
                }
            }

            //Check to see if we are finished. 
            return retVal;
        }



    }

    /// <summary>
    /// Holds information on how an animation will behave, however cannot be used yet as it only holds album/cur data.
    /// </summary>
    public class AnimationSequenceStorage
    {
        /// <summary>
        /// A list of KeyFrames that makes up the animation. They are grouped by the order in which they occur.
        /// </summary>
        public List<List<KeyFrameStorage>> Frames;

        /// <summary>
        /// Create a new animation sequence storage object.
        /// </summary>
        /// <param name="_frames">The frames to execute.</param>
        public AnimationSequenceStorage(List<List<KeyFrameStorage>> _frames)
        {
            this.Frames = _frames;
        }
    }

    /// <summary>
    /// Holds information on how a KeyFrame should behave, however cannot be used yet as it only holds album/cur data.
    /// </summary>
    public class KeyFrameStorage
    {
        /// <summary>
        /// Whether to use a lerp, ease-in (incomplete) or S-Curve motion.
        /// </summary>
        public eTransition Transition;

        /// <summary>
        /// Property on the animating object. This will be the property modified.
        /// </summary>
        public String Property;

        /// <summary>
        /// If the destination is dynamic, this part holds the property on the animating object. This will overwrite Destination.
        /// </summary>
        public String DestinationProperty;

        /// <summary>
        /// The destination to move to. The type of this object must be capable of being converted into the property destination.
        /// </summary>
        public Object Destination;

        /// <summary>
        /// The time in milliseconds that this frame should take to reach the destination.
        /// </summary>
        public Int32 Time;

        /// <summary>
        /// Should this keyframe's destination be relative to the input? That is, should we add the destination value to the current or make the destination as specified?
        /// </summary>
        public Boolean Relative;
    }
}
