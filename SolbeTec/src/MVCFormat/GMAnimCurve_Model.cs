/*
 * Enums for animation curve interpolation, speed units and channel indices.
 */
using SolbeTec.GMX;
using SolbeTec.Core.Utils;
using SolbeTec.Core;
using SolbeTec.MVC.Sequences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
    public enum eAnimCurveType
    {
        Linear = 0,
        CentripetalCatmullRom = 1,
        BezierPoints = 2,
    }

    public enum eAnimSpeedType
    {
        FramesPerSecond = 0,
        FramesPerGameFrame = 1,
    }

    public enum eAnimCurveChannels
    {
        Primary = 0,
        /// <summary>
        /// Channels share indices: X and R are 0, Y and G are 1, B is 2, A is 3.
        /// </summary>
        X = Primary,
        Y,

        R = Primary,
        G,
        B,
        A,
    }
}
