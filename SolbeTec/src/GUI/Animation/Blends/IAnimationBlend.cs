/*
 * A blend applies one typed key frame to an object at a given time and returns a DateTime.
 */
namespace SolbeTec.GUI.Animation.Blends
{
    public interface IAnimationBlend<T>
    {
        System.DateTime Perform(object _obj, KeyFrame<T> _frame, System.DateTime _time);
    }
}
