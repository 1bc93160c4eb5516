/*
 * Applies a linear blend directly for float, double, int and long keyframes, writing Start + (Stop
 * - Start) * scale through the frame's setter. Any other type returns false, so the calling blend
 * falls back to dynamic arithmetic.
 */
namespace SolbeTec.GUI.Animation.Blends
{
    internal static class NumericBlend
    {
        public static bool TryApply<T>(KeyFrame<T> _frame, double _scale)
        {
            switch (_frame)
            {
                case KeyFrame<float> floatFrame:
                    floatFrame.Value = (float)(floatFrame.Start + (floatFrame.Stop - floatFrame.Start) * _scale);
                    return true;
                case KeyFrame<double> doubleFrame:
                    doubleFrame.Value = doubleFrame.Start + (doubleFrame.Stop - doubleFrame.Start) * _scale;
                    return true;
                // The product is computed in double and cast back: Start 10, Stop 20 and scale
                // 0.25 give 12.5, which is stored as 12.
                case KeyFrame<int> intFrame:
                    intFrame.Value = (int)(intFrame.Start + (intFrame.Stop - intFrame.Start) * _scale);
                    return true;
                case KeyFrame<long> longFrame:
                    longFrame.Value = (long)(longFrame.Start + (longFrame.Stop - longFrame.Start) * _scale);
                    return true;
                default:
                    return false;
            }
        }
    }
}
