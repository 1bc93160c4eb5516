/*
 * Plain holder for an item's position, rotation and x and y scale.
 */
namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public class RoomItemInfo
    {
        public float Rotation;
        public float ScaleX;
        public float ScaleY;
        public float X;
        public float Y;
    }
}
