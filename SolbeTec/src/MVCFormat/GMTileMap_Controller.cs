/*
 * Auto-tile kinds numbered 16 and 47, plus tile painting and selection callbacks.
 */
using SolbeTec.Core.Utils;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{
    public enum eAutoTileType
    {
        None = 0,
        Transition = 16,
        Full = 47,
    }
}

namespace SolbeTec.MVC
{
    /// <summary>
    /// Combines the current tile value, brush and mask into a new tile value.
    /// </summary>
    public delegate uint PaintTile(uint _current, uint _brush, uint _mask);

    public delegate bool SelectTile(int _x, int _y);
}
