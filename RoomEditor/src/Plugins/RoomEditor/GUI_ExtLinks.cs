using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
}
