/*
 * Shape kinds for ColShape values, backed by byte so each one fits in a single byte: Circle is 0,
 * Box is 1 and Convex is 2.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Menu;
using SolbeTec.GUI.Menu.Built_In_Elements;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Localisation;
using SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets;
using SolbeTec.Resources;
using SolbeTec.WindowsFormsAdaptor;
using SolbeTec.WindowsFormsAdaptor.Utilities;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    internal enum ColShape : byte
    {
        Circle = 0,
        Box,
        Convex
    }
}
