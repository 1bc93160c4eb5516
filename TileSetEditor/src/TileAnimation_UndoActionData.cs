/*
 * Plain data pair of a list position and a frame index.
 */
namespace SolbeTec.Plugins.TileSetEditor
{
    internal class TileAnimation_UndoActionData
    {
        #region Properties

        public int ListPosition;
        public int FrameIndex;
        #endregion
    }
}
