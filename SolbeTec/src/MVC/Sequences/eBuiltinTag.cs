/*
 * Built-in tag ids; Count equals 3, and Reserved sits well above them at 10000.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GMX;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC.Sequences;
using SolbeTec.MVCFormat;
using SolbeTec.Resources;

namespace SolbeTec.MVC.Sequences
{
    public enum eBuiltinTag
    {
        Link = 0,
        Invisible = 1,
        Disable = 2,
        Count,
        Reserved = 10000
    }
}
