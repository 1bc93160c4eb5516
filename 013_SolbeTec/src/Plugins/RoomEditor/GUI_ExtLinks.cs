using Core.CoreOS.Platform;
using Core.CoreOS.Process;
using OS.Platform.Win32;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Listviews;
using SolbeTec.GUI.Gadgets.ProjectTree;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
}
