/*
 * Contract for an animation key frame: a named property read and written through get and set
 * delegates on ActualObject, with a transition curve, a relative flag, and start and end times,
 * driven by Init and Tick.
 */
using System;

namespace SolbeTec.GUI.Animation
{
    public interface IKeyFrame
    {
        void Init();
        DateTime Tick(DateTime _time);
        eTransition Transition { get; set; }
        string Property { get; set; }
        bool Relative { get; set; }
        AnimationPropertyGetDelegate GetProperty { get; set; }
        AnimationPropertySetDelegate SetProperty { get; set; }
        object ActualObject { get; set; }
        DateTime TimeStart { get; set; }
        DateTime TimeEnd { get; set; }
    }
}
