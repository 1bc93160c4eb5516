/*
 * Builds runnable animations from stored keyframe data and advances them over time. The
 * constructor turns each stored set into a queue of typed KeyFrame objects. Each frame is bound to
 * getter and setter delegates, taken either from an AnimationHelper's lookup tables or from
 * reflected public properties. The frames are laid end to end in time from the moment of
 * construction. Tick is then called repeatedly with the current time, and each set runs
 * independently: when a frame's blend reports overrun, the frame is dropped and the next one is
 * initialised and ticked with the same time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Animation.Blends;

namespace SolbeTec.GUI.Animation
{
  public class AnimationSequence
  {
    /// <summary>
    /// Shared by all sequences; each runtime type's public properties are fetched by reflection
    /// once and reused afterwards.
    /// </summary>
    private static Dictionary<Type, PropertyInfo[]> PropertyLookup = null; //Cached Properties
    /// <summary>
    /// Returns the property of the object's runtime type whose name matches exactly, or null if
    /// none does.
    /// </summary>
    private PropertyInfo FindProperty(object _obj, string _prop)
    {
        if(PropertyLookup == null) PropertyLookup = new Dictionary<Type,PropertyInfo[]>();
        Type type = _obj.GetType();
        PropertyInfo[] infos = null;
        if(PropertyLookup.TryGetValue(type, out infos) == false)
        {
            infos = type.GetProperties();
            PropertyLookup.Add(type, infos);
        }
        foreach(PropertyInfo info in infos)
        {
            if(info.Name == _prop) return info;
        }
        return null;
    }

    /// <summary>
    /// One queue per stored set, in the same order; an entry is null when its set built no
    /// keyframes or has finished playing.
    /// </summary>
    public Queue<IKeyFrame>[] Frames; //A few of these may be null 
    public AnimationComplete pCallback;
    public AnimationTick pTick;
    public object pObject;

    public eAnimationTier Tier = eAnimationTier.Transition;

    public AnimationSequence(object _obj, AnimationSequenceStorage _store, AnimationComplete _callback, AnimationTick _tick=null)
    {
        pObject = _obj;
        pCallback = _callback;
        pTick = _tick;

        if(_obj is AnimationHelper)
        {
            ((AnimationHelper)_obj).AnimSequence = this;
        }

        int num_sets = _store.Frames.Count;
        Frames = new Queue<IKeyFrame>[num_sets];

        // Every set is timed from this same instant, so parallel sets begin together.
        DateTime time_count = DateTime.Now;

        for(int i=0; i < num_sets; i++)
        {
            List<KeyFrameStorage> key_set = _store.Frames[i];
            Queue<IKeyFrame> key_frames = null;

            Frames[i] = null;

            key_frames = new Queue<IKeyFrame>();

            // Each frame starts where the previous one ended: with times of 200 and 300 ms, the
            // frames run from T to T+200 and from T+200 to T+500.
            DateTime time_accum = time_count;
            long total_time = 0;
            for(int j=0; j < key_set.Count; j++)
            {
                KeyFrameStorage data = key_set[j];
                string prop_name = data.Property;
                string dest_prop_name = data.DestinationProperty;
                object stop = null;

                Type prop_type = typeof(object);
                AnimationPropertyGetDelegate function_get = null;
                AnimationPropertySetDelegate function_set = null;
                AnimationPropertyGetDelegate function_get_dest = null;

                if(_obj is AnimationHelper)
                {
                    AnimationHelper helper = (AnimationHelper)_obj;
                    helper.GetProperties.TryGetValue(prop_name, out function_get);
                    helper.SetProperties.TryGetValue(prop_name, out function_set);
                    // A missing getter or setter ends this set at the current step; frames already
                    // built stay queued.
                    if(function_get == null || function_set == null) break; //Couldnt find properties

                    // The property type is taken from the current value, so the getter must return
                    // a non-null value here.
                    prop_type = function_get().GetType();

                    if(String.IsNullOrEmpty(dest_prop_name) == false)
                    {
                        helper.GetProperties.TryGetValue(dest_prop_name, out function_get_dest);
                    }
                }
                else
                {
                    PropertyInfo prop = FindProperty(_obj, prop_name);
                    if(prop == null || prop.GetMethod == null || prop.SetMethod == null) break; //Couldnt find property

                    MethodInfo get = prop.GetMethod;
                    prop_type = get.ReturnType;
                    function_get = () => { return get.Invoke(_obj, null); };
                    function_set = (object _value) => { prop.SetMethod.Invoke(_obj, new object[]{_value}); };

                    PropertyInfo destProp = String.IsNullOrEmpty(dest_prop_name) ? null : FindProperty(_obj, dest_prop_name);
                    if(destProp != null)
                    {
                        function_get_dest = () => { return destProp.GetMethod.Invoke(_obj, null); };
                    }
                }

                // When a destination property is named and readable, its current value becomes the
                // target, converted to the animated type if needed; if there is none, or it reads
                // null, the stored Destination is used instead.
                if(function_get_dest != null)
                {
                    object dest_val = function_get_dest();
                    stop = dest_val == null ? null : (dest_val.GetType() == prop_type ? dest_val : StyleManager.ConvertToType(prop_type, dest_val));
                }

                if(stop == null)
                    stop = data.Destination.GetType() == prop_type ? data.Destination : StyleManager.ConvertToType(prop_type, data.Destination);

                // Blend and keyframe are built generically for the property type, so a float
                // property gets KeyFrame<float> with, for example, Lerp<float>.
                object obj_blend = Activator.CreateInstance(GetGenericBlendClass(data.Transition, prop_type).MakeGenericType(prop_type));
                IKeyFrame key_frame = (IKeyFrame)Activator.CreateInstance(typeof(KeyFrame<>).MakeGenericType(prop_type), _obj, stop, obj_blend);
                key_frame.GetProperty = function_get;
                key_frame.SetProperty = function_set;
                key_frame.Property = prop_name;
                key_frame.TimeStart = time_accum;
                total_time += data.Time;
                key_frame.TimeEnd = key_frame.TimeStart.AddMilliseconds(data.Time);
                time_accum = key_frame.TimeEnd;
                key_frame.Transition = data.Transition;
                key_frame.Relative = data.Relative;

                // Only the first frame captures its start value now; later frames are initialised
                // in Tick when they reach the head of the queue, so they start from the value the
                // previous frame left.
                if(j == 0) key_frame.Init();

                key_frames.Enqueue(key_frame);
            }

            // Sets that built no frames stay null and Tick skips them.
            if(key_frames.Count > 0)
                Frames[i] = key_frames;
        }
    }

    /// <summary>
    /// Returns true only when every set was already null on entry; a set that finishes during this
    /// call keeps the result false until the next call.
    /// </summary>
    public bool Tick(DateTime _time)
    {
        bool complete = true;
        int frameCount = Frames.Length;
        for(int i=0; i < frameCount; i++)
        {
            bool finished = false;
            Queue<IKeyFrame> key_set = Frames[i];
            if(key_set != null)
            {
              complete = false;
              IKeyFrame key_frame = key_set.Peek();
              while(!finished)
              {
                  DateTime extra = key_frame.Tick(_time);
                  // Fires once per frame ticked, which can be several times in one call.
                  if(pTick != null) pTick();

                  // A non-zero result means _time passed TimeEnd and the blend has already written
                  // Stop.
                  if(extra.Ticks != 0) //Thats the frame done, roll over to next frame
                  {
                      key_set.Dequeue();
                      if(key_set.Count == 0)
                      {
                          Frames[i] = null;
                          finished = true;
                      }
                      else
                      {
                          // The next frame's TimeStart equals the old TimeEnd, so looping with the
                          // same _time lets several short frames complete in one call after a long
                          // gap.
                          key_frame = key_set.Peek();
                          key_frame.Init();
                      }
                  }
                  else
                    finished = true;
              }
            }
        }

        return complete;
    }

    /* GetGenericBlendClass
     * @param   _transition   the transition type used
     * picks the blend class to use for the given transition.
     * @return: the class to be used for the animations.
     */
    static Type GetGenericBlendClass(eTransition _transition, Type _PropertyType)
    {
        switch(_transition)
        {
            case eTransition.Lerp: return typeof(Lerp<>);
            case eTransition.ColourLerp: return typeof(ColourLerp<>);
            case eTransition.SCurve: return typeof(Blends.SCurveInterpolation<>);
            case eTransition.EaseIn: return typeof(EaseIn<>);
            default: return typeof(Lerp<>);
        }
    }
  }
}
