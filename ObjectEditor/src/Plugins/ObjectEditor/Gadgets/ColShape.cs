/*
 * Byte-sized collision shape kinds with fixed numeric values zero to two.
 */
namespace SolbeTec.Plugins.ObjectEditor.Gadgets
{
    internal enum ColShape : byte { Circle = 0, Box = 1, Convex = 2 };
}
