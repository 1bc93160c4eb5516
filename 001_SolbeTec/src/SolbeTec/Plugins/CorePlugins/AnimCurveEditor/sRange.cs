/*
 * Holds a pair of float bounds, stored as passed to the constructor without reordering.
 */
namespace SolbeTec.Plugins.CorePlugins.AnimCurveEditor
{
    public class SRange
    {
        public float min;
        public float max;

        public SRange(float _min , float _max)
        {
            min = _min;
            max = _max;
        }
    }
}
