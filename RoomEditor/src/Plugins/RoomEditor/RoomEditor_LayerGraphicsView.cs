/*
 * Gives the source text for a graphic in a layer list: the sequence name for sequence graphics,
 * otherwise the sprite name, or an empty string when nothing is set.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    class RoomEditor_LayerGraphicsView : LayerContentsView<GMRItem>
    {
        protected override string GetSourceInfo(GMRItem _item)
        {
            GMSprite sprite = null;
            if (_item is GMRSpriteGraphic spr_graphic)
                sprite = spr_graphic.spriteId;
            else if (_item is GMRSequenceGraphic seq_graphic)
                return seq_graphic.sequenceId != null ? seq_graphic.sequenceId.name : "";
            else if (_item is GMRGraphic graphic)
                sprite = graphic.spriteId;

            return sprite != null ? sprite.name : "";
        }
    }
}
