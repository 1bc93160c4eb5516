/*
 * Positions relative to a target: Above, Below or Inside, with None as the zero default when no
 * position applies.
 */
using SolbeTec.GUI;
using SolbeTec.Core;
using SolbeTec.GUI.Gadgets;
using System.Drawing.Drawing2D;
using SolbeTec.Resources;
using SolbeTec.GUI.Scheduling;
using SolbeTec.Plugins.CorePlugins.IDE;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Properties;

namespace SolbeTec.Plugins.CorePlugins.DnD.Utils;

public enum eDropZone
{
	None,
	Above,
	Below,
	Inside
}
