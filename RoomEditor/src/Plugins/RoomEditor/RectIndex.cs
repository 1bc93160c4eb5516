/*
 * Pairs a rectangle with an index and the resource it belongs to.
 */
namespace SolbeTec.Plugins.RoomEditor;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;


record RectIndex(rect Rect, int Index, ResourceBase Resource);
