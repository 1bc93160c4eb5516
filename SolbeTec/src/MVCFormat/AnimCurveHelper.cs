using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI;
using SolbeTec.Core;
using SolbeTec.MVC.Sequences;
using SolbeTec.GMX;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Raised whenever any animation curve changes, used to detect missing resources.
    /// </summary>
    internal static class AnimCurveHelper
    {
        //Currently we listen to all animcurves. This should never get hugely big
        //as it's only for missing resources detection.
        public static WeakEvent<EmptyCallback> OnAnyAnimCurveChanged;
    }
}
