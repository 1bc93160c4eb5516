/*
 * Adds inspector behaviour for sprite and sequence items placed in rooms, together with the image
 * and sequence previews those inspectors show. The sprite inspector adds align and flip panels and
 * flips selected sprites by negating their scale inside one undoable action. The instance and
 * sprite-graphic previews turn an animation position into a frame index and show that frame's
 * composite image at the sprite's size. The sequence preview binds to the sequence resource an
 * item refers to, and rebinds only when that resource changes.
 */
namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SmartAssembly.Attributes;
    using SolbeTec.Core.Utils;
    using SolbeTec.GUI.Gadgets.Inspector;
    using SolbeTec.GUI.Gadgets.Sequences.Canvas;
    using SolbeTec.Inspector;
    using SolbeTec.Resources;

    /// <summary>
    /// Extensions for room items
    /// <para/>
    /// eg. instance, tiles, sprite, sequence etc
    /// </summary>
    class RoomSpriteInspectorExt : RoomItemBaseInspectorExt
    {
        public override Type SupportedType
            => typeof(GMRSpriteGraphic);

        /// <summary>
        /// Two extra panels in the Properties category. Order 50 and 160 decide where they sit
        /// among the other inspected properties.
        /// </summary>
        public override IEnumerable<InspectableAttribute> ExtraAttributes
            => new[]
            {
                new InspectableAttribute("Inspector_AlignIcons", null, (int)IconEnum.ALIGN_ICONS)
                {
                    CustomLayout = "Inspector_AlignIconPanel",
                    Category = "Inspector_Category_Properties",
                    Order = 50,
                },
                new InspectableAttribute("Inspector_FlipIcons", null, (int)IconEnum.FLIP_ICONS)
                {
                    CustomLayout = "Inspector_FlipIconPanel",
                    Category = "Inspector_Category_Properties",
                    Order = 160,
                }
            };

        public override bool HasPreviewGadget
            => true;

        /// <summary>
        /// The item is not type-checked here. For a non-sprite item the gadget finds no sprite and
        /// clears its image.
        /// </summary>
        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMRSpriteGraphicPreviewGadget previewGardet = new GMRSpriteGraphicPreviewGadget();
            previewGardet.SetSource(_item);
            return previewGardet;
        }

        public override void FlipItems(List<object> _targetItems, eAlignAxis _axis)
        {
            // Selected items of other types are dropped, so a mixed selection flips only its
            // sprite graphics.
            List<GMRSpriteGraphic> itemList = _targetItems
                .Select(_item => _item as GMRSpriteGraphic)
                .Where(_item => _item != null)
                .ToList();

            // Returning early means an empty selection adds no entry to the undo history.
            if (!itemList.Any())
                return;

            UndoManager.DoUndoableAction(
                string.Format("Flip room item(s): {0}", _axis),
                itemList,
                () =>
                {
                    // Any axis other than HORIZONTAL flips vertically. Negating the scale mirrors
                    // the sprite, so 2 becomes -2, and flipping twice restores the original value.
                    if (_axis == eAlignAxis.HORIZONTAL)
                    {
                        foreach (GMRSpriteGraphic _item in itemList)
                        {
                            _item.scaleX = -_item.scaleX;
                        }
                    }
                    else
                    {
                        foreach (GMRSpriteGraphic _item in itemList)
                        {
                            _item.scaleY = -_item.scaleY;
                        }
                    }
                },
                null
            );
        }
    }

    class RoomSequenceInspectorExt : RoomItemBaseInspectorExt
    {
        public override Type SupportedType
            => typeof(GMRSequenceGraphic);

        public override bool HasPreviewGadget
            => true;

        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMRSequenceGraphicPreviewGadget previewGardet = new GMRSequenceGraphicPreviewGadget();
            previewGardet.SetSource(_item);
            return previewGardet;
        }
    }

    class GMRInstancePreviewGadget : InspectorImagePreview
    {
        public override void SetSource(object _source)
        {
            GMRInstance instance = _source as GMRInstance;

            GMSprite source = ((instance
                ?.objectId
                ?.resource as GMObject)
                ?.spriteId
                ?.resource as GMSprite);

            if (source != null && source.frames.Any())
            {
                // The float remainder keeps the sign of imageIndex, so negative indices are
                // wrapped back into range. With a length of 8, -3 gives -3 and then 5, and 10.5
                // gives 2.5.
                float iCheckIndex = instance.imageIndex % source.sequence.length;
                if (iCheckIndex < 0)
                {
                    iCheckIndex += source.sequence.length;
                }

                int idx = source
                    .adapter<GMSpriteAdapter>()
                    .GetFrameIndexAtHead(iCheckIndex);

                // An index outside the frame list leaves the previous ImagePath showing rather
                // than clearing it.
                if ((idx >= 0) && (idx < source.frames.Count))
                {
                    string path = source
                        .frames[idx]
                        .adapter<GMSpriteFrameAdapter>()
                        .GetCompositePath();

                    m_image.ImagePath = path;
                    SetContentSize(source.width, source.height);
                }
            }
            else
            {
                // Clears the image when the instance, its object, the object's sprite or the
                // sprite's frames are missing.
                m_image.ImagePath = null;
            }
        }
    }

    class GMRSpriteGraphicPreviewGadget : InspectorImagePreview
    {
        public override void SetSource(object _source)
        {
            GMRSpriteGraphic instance = _source as GMRSpriteGraphic;

            GMSprite source = (instance?.spriteId?.resource as GMSprite);

            if (source != null && source.frames.Any())
            {
                // Uses the same wrapping as the instance preview, but driven by the graphic's
                // headPosition instead of an image index.
                float iCheckIndex = instance.headPosition % source.sequence.length;
                if (iCheckIndex < 0)
                {
                    iCheckIndex += source.sequence.length;
                }

                int idx = source
                    .adapter<GMSpriteAdapter>()
                    .GetFrameIndexAtHead(iCheckIndex);

                if ((idx >= 0) && (idx < source.frames.Count))
                {
                    string path = source
                        .frames[idx]
                        .adapter<GMSpriteFrameAdapter>()
                        .GetCompositePath();

                    m_image.ImagePath = path;
                    SetContentSize(source.width, source.height);
                }
            }
            else
            {
                m_image.ImagePath = null;
            }
        }
    }

    class GMRSequenceGraphicPreviewGadget : SequencePreviewGadget
    {
        public override void SetSource(object _sourceObject)
        {
            GMSequence itemContent = (_sourceObject as GMRSequenceGraphic)?.sequenceId?.resource as GMSequence;
            // Rebinding only on change avoids resetting the preview when the same sequence is set
            // again. A missing sequence binds null if something was bound before.
            if ((BoundObject != itemContent))
            {
                BindModelObject(itemContent);
            }
        }
    }
}
