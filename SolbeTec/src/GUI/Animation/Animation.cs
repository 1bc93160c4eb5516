/*
 * Shared animation callback signatures, plus enums for an animation's tier and for the curve used
 * to move a key frame from its start value to its end value.
 */
namespace SolbeTec.GUI.Animation
{
    public delegate void AnimationComplete();
    public delegate object AnimationPropertyGetDelegate();
    public delegate void AnimationPropertySetDelegate(object _obj);
    public delegate void AnimationTick();

    public enum eAnimationTier : int
    {
        Transition = 1,
        Animation = 2,
    }

    public enum eTransition : int
    {
        None = 0,
        Lerp = 1,
        ColourLerp = 2,
        SCurve = 3,
        EaseIn = 4,
    }
}
