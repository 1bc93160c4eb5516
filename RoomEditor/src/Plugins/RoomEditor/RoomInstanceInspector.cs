/*
 * Inspector extensions for room items. The base class exposes a flex-layout item's anchor, aligns
 * selected items inside their room or UI parent rectangle, opens the room editor on selected
 * items, and shows, hides, enables or disables inspector rows depending on whether targets have
 * flexProperties. Subclasses for instances, sprite graphics, sequences and text items add flip
 * panels, preview gadgets and a split-word wrap toggle. The anchor and splitWords properties act
 * on m_item, which only Target's setter assigns, so they return defaults until a GMRItem is set.
 * Alignment and flipping each run as a single UndoManager action over the affected items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    /// <summary>
    /// Implements IInspectorProxy through Target and GetUndoObjects. The anchor property is
    /// declared here and reads and writes the target item's flexProperties rather than a field of
    /// its own.
    /// </summary>
    class RoomItemBaseInspectorExt : InspectorResourceExt, IInspectorProxy
    {
        /// <summary>
        /// Null whenever Target is given something other than a GMRItem. In that case anchor reads
        /// as TopLeft and ignores writes.
        /// </summary>
        protected GMRItem m_item = null;

        public override Type SupportedType => typeof(GMRItem);

        public override IEnumerable<InspectableAttribute> ExtraAttributes
        {
            get
            {
                // Subclasses that override ExtraAttributes replace this list, so each one must
                // yield the align panel again to keep it.
                yield return new InspectableAttribute("Inspector_AlignIcons")
                {
                    CustomLayout = "Inspector_AlignIconPanel",
                    Category = "Inspector_Category_Properties",
                    Order = 50
                };
            }
        }

        public object Target { 
            get
            {
                return m_item;
            }
            set
            {
                m_item = value as GMRItem;
            }
        }

        // So that it won't undo things that it shouldn't, get the objects for this specific interactor instance
        public IEnumerable<object> GetUndoObjects(object _target)
        {
            // Returns null rather than an empty sequence for a non-GMRItem, or for an item that
            // has no flexProperties.
            GMRItem item = _target as GMRItem;
            if(item?.flexProperties != null)
            {
                return new InstanceFlexProps[] { item.flexProperties };
            }

            return null;
        }

        /// <summary>
        /// Null when no item is targeted or when the item is not in a flex layout. Every read and
        /// write of anchor goes through this.
        /// </summary>
        InstanceFlexProps FlexProps
        { 
            get
            {
                return m_item?.flexProperties;
            }
        }

        [InspectableAttribute("InstUI_Anchor", CustomLayout = "Inspector_UIItem_Anchor", Category = "Inspector_Category_Properties", LocalisedDescription = "Flex_TT_Anchor", Order = 55)]
        public eOrigin anchor
        {
            get
            {
                if (FlexProps == null)
                    return eOrigin.TopLeft;

                return FlexProps.anchor;
            }
            set
            {
                // Writing the anchor it already has returns early, leaving both the anchor and x/y
                // untouched.
                if (FlexProps != null && value != FlexProps.anchor)
                {
                    // Captured before the write on the next line, because the offset conversion
                    // below needs the old anchor.
                    eOrigin prevAnchor = FlexProps.anchor;
                    FlexProps.anchor = value;
                    // The preference defaults to false. When it is unset, only the anchor changes
                    // and x/y keep their numbers, so the same offset is then measured from the new
                    // anchor.
                    bool adjustOffset = PreferencesManager.Get<bool>("cloud.Room Editor.UILayers.anchorOffsetAdjust", false);
                    // if we want to maintain the same position of the widget, tweak it's X/Y position based on its new anchor
                    if (adjustOffset)
                    {
                        RoomUIMan man = RoomEditorModule.ActiveModule?.RoomUIMan;

                        if (man != null)
                        {
                            GMRItem item = Target as GMRItem;
                            // If the UI manager has no info or ParentRect for the item, x/y are
                            // left as they were.
                            rect parentRect = man.GetInfoForItem(item)?.ParentRect;
                            if (parentRect != null)
                            {
                                // Two steps: the current x/y is turned into a room position using
                                // the previous anchor, then turned back into an offset from the
                                // new anchor within the same parent rect.
                                point roomPos = RoomItemHelper.ParentOffsetToRoomPos(item.x, item.y, prevAnchor, parentRect);
                                point newOffset = RoomItemHelper.RoomPosToParentOffset(roomPos.x, roomPos.y, value, parentRect);

                                item.x = newOffset.x;
                                item.y = newOffset.y;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only GMRItem targets take part, and an empty result does nothing. The parent rect is
        /// taken from the first item's owner, so every item is aligned against that one rectangle.
        /// </summary>
        public override void AlignItems(List<object> _targetItems, eAlignAxis _axis, eAlignOp _alignOp)
        {
            List<GMRItem> items = _targetItems.Select(_item => _item as GMRItem).Where(_item => _item != null).ToList();

            if (!items.Any())
                return;

            // Get the parent rect and apply the align based on the offset between x/y and the top left of the UI item
            ResourceBase owner = items[0].OwnerResource;
            

            rect parentRect = null;
            // A GMRoom owner gives a rect covering the whole room from 0,0. A GMRoomUI owner takes
            // the first item's ParentRect from the active room UI manager. Any other owner, or
            // missing info, ends with no change.
            if(owner is GMRoom)
            {
                GMRoom room = owner as GMRoom;
                float rw = room.roomSettings.Width;
                float rh = room.roomSettings.Height;

                parentRect = new rect(0, 0, rw, rh, true);
            }
            else if(owner is GMRoomUI)
            {
                RoomUIMan man = RoomEditorModule.ActiveModule?.RoomUIMan;
                ImageInfo imgInfo = man?.GetInfoForItem(items[0]);
                parentRect = imgInfo?.ParentRect;
            }

            if (parentRect == null)
                return;

            // All moves go into one undoable action over the filtered items, named after the axis
            // and the operation.
            UndoManager.DoUndoableAction(string.Format("Align canvas item(s) {0}:{1}", _axis, _alignOp),
                items,
                () =>
                {
                    // special case where we want to distribute them evenly
                    if (_alignOp == eAlignOp.Distribute)
                    {
                        if (_axis == eAlignAxis.Horizontal)
                        {
                            // The parent width is split into equal sections, and item i is centred
                            // in section i, in selection order. Example: width 300 with 3 items
                            // gives sectionW 100 and centres at x+50, x+150 and x+250.
                            float sectionW = parentRect.w / items.Count;

                            for (int i = 0; i < items.Count; i++)
                            {
                                // halfElem + i* elemwidth + area.left
                                float xpos = parentRect.x + sectionW * 0.5f + i * sectionW;
                                AlignItem(items[i], xpos, _axis, eAlignOp.Centre, parentRect);
                            }
                        }
                        else
                        {
                            // Same as the horizontal case using height and top. Example: height
                            // 200 with 4 items gives sectionH 50 and centres at top+25, top+75,
                            // top+125 and top+175.
                            float sectionH = parentRect.h / items.Count;

                            for (int i = 0; i < items.Count; i++)
                            {
                                // halfElem + i* elemwidth + area.left
                                float ypos = parentRect.top + sectionH * 0.5f + i * sectionH;
                                AlignItem(items[i], ypos, _axis, eAlignOp.Centre, parentRect);
                            }
                        }
                    }
                    else
                    {
                        if (_axis == eAlignAxis.Horizontal)
                        {
                            float boundPos = 0.0f;
                            switch (_alignOp)
                            {
                                case eAlignOp.Min:
                                    boundPos = parentRect.left;
                                    break;
                                case eAlignOp.Centre:
                                    boundPos = parentRect.Centre().x;
                                    break;
                                case eAlignOp.Max:
                                    boundPos = parentRect.right;
                                    break;
                            }

                            // Every item gets the same target line, and AlignItem then offsets
                            // each one by its own bounding box.
                            foreach (GMRItem item in items)
                            {
                                AlignItem(item, boundPos, _axis, _alignOp, parentRect);
                            }
                        }
                        else
                        {
                            float boundPos = 0.0f;
                            switch (_alignOp)
                            {
                                case eAlignOp.Min:
                                    boundPos = parentRect.top;
                                    break;
                                case eAlignOp.Centre:
                                    boundPos = parentRect.Centre().y;
                                    break;
                                case eAlignOp.Max:
                                    boundPos = parentRect.bottom;
                                    break;
                            }

                            foreach (GMRItem item in items)
                            {
                                AlignItem(item, boundPos, _axis, _alignOp, parentRect);
                            }
                        }
                    }

                }, null
            );
        }

        /// <summary>
        /// Places one item so that its bounding box's min edge, centre or max edge lies on
        /// _alignValue. CalculateItemAABB fills anchoredBound, which is added to the computed
        /// position before it is written to x or y.
        /// </summary>
        void AlignItem(GMRItem _item, float _alignValue, eAlignAxis _axis, eAlignOp _alignOp, rect _parentRect)
        {
            // If it's a non-UI item let left/right/centre alignments work off the room
            point anchoredBound = new point();
            rect itemBound = RoomItemHelper.CalculateItemAABB(_item, anchoredBound);
            // An item whose bounds can't be computed is left where it is.
            if (itemBound == null)
                return;

            // left = 0.5, centre = 0, right =  -0.5
            float halfScale = _alignOp == eAlignOp.Min ? 0.5f : (_alignOp == eAlignOp.Max ? -0.5f : 0f);

            if (_axis == eAlignAxis.Horizontal) // horizontal
            {
                float xpos = _alignValue + itemBound.w * halfScale + anchoredBound.x;

                // convert back to local space; can have gone below 0?
                if (_item.flexProperties == null)
                {
                    _item.x = xpos;
                    return;
                }
                else
                {
                    // Only the x component of the converted point is written back.
                    point locPos = RoomItemHelper.RoomPosToParentOffset(xpos, 0.0f, _item.flexProperties.anchor, _parentRect);
                    _item.x = locPos.x;
                }
            }
            else // vertical
            {
                float ypos = _alignValue + itemBound.h * halfScale + anchoredBound.y;

                // convert back to local space; can have gone below 0?
                if (_item.flexProperties == null)
                {
                    _item.y = ypos;
                    return;
                }
                else
                {
                    // Only the y component of the converted point is written back.
                    point locPos = RoomItemHelper.RoomPosToParentOffset(0, ypos, _item.flexProperties.anchor, _parentRect);
                    _item.y = locPos.y;
                }
            }
        }

        /// <summary>
        /// Returns null for any target that is not a GMRItem.
        /// </summary>
        public override ResourceBase EditorResource(object _target)
        {
            return _target as GMRItem;
        }

        public override void OpenResourceEditors(ref List<ResourceBase> _resources)
        {
            // Non-GMRItem entries are ignored here and stay in _resources.
            List<GMRItem> items = _resources.Select(_res => _res as GMRItem).Where(_ritem => _ritem != null).ToList();

            if (items.Any())
            {

                // Divide the items against their parent objects
                ResourceBase resOwner = items[0].OwnerResource;
                if (resOwner != null)
                {
                    // Only items sharing the first item's owner are opened and selected together.
                    // Items under other owners stay in _resources.
                    List<GMRItem> itemsToSelect = items.Where(_ritem => _ritem.OwnerResource == resOwner).ToList();

                    // Open/select it
                    InspectorManager.SuppressInspect();
                    Command.execute("open_room_editor", new object[] { new List<ResourceBase>() { resOwner }, null, null, itemsToSelect });
                    // Because _resources is passed by ref, the caller is left with only the
                    // entries this method did not handle.
                    _resources = _resources.Except(itemsToSelect).ToList();
                }
            }
        }

        public override void SetTargets(IInspectorModule _module, IList<object> _targets)
        {
            // The anchor and visible rows are shown when at least one target is in a flex layout.
            // Update then sets the enabled state of tile and keepAspect.
            bool anyFlex = _targets.OfType<GMRItem>().Where(_item => _item.flexProperties != null).Any();

            _module.HideAttribute("InstUI_Anchor", !anyFlex);
            _module.HideAttribute("InstUI_Visible", !anyFlex);

            Update(_module, _targets);
        }

        public override void Update(IInspectorModule _module, IList<object> _targets)
        {
            // Update if we have a UI parent
            IEnumerable<GMRItem> uiItems = _targets.OfType<GMRItem>().Where(_item => _item.flexProperties != null);

            // With no flex-layout targets, tile and keepAspect are not touched and keep whatever
            // state they had.
            if (uiItems.Any())
            {
                // tile is enabled only when every flex target is a sprite graphic that stretches
                // in neither direction. A single stretched or non-sprite flex item disables it for
                // the whole selection.
                bool disableTile = uiItems.All(_item => _item.flexProperties.stretchWidth == false && _item.flexProperties.stretchHeight == false && _item is GMRSpriteGraphic);
                _module.DisableProperty("tile", !disableTile);
                // keepAspect is enabled as soon as any flex target stretches on either axis.
                bool disableMatchAspect = uiItems.Any(_item => _item.flexProperties.stretchWidth || _item.flexProperties.stretchHeight);
                _module.DisableProperty("keepAspect", !disableMatchAspect);
            }
        }
    }
    /// <summary>
    /// Adds the flip panel and the object variable list, and keeps the base align panel by yielding
    /// it again.
    /// </summary>
    class RoomInstanceInspectorExt : RoomItemBaseInspectorExt
    {
        public override Type SupportedType => typeof(GMRInstance);

        public override IEnumerable<InspectableAttribute> ExtraAttributes
        {
            get
            {
                yield return new InspectableAttribute("Inspector_AlignIcons")
                {
                    CustomLayout = "Inspector_AlignIconPanel",
                    Category = "Inspector_Category_Properties",
                    Order = 50
                };

                yield return new InspectableAttribute("Inspector_FlipIcons")
                {
                    CustomLayout = "Inspector_FlipIconPanel",
                    Category = "Inspector_Category_Properties",
                    Order = 160
                };

                // Its own category, since the list greys out its section when the object has no variables.
                yield return new InspectableAttribute("Inspector_Category_Variables")
                {
                    CustomLayout = "Inspector_ObjVarList",
                    Category = "Inspector_Category_Variables",
                    Order = 170
                };
            }
        }

        public override bool HasPreviewGadget => true;

        /// <summary>
        /// Builds a new gadget on each call and gives it the instance, whose sprite supplies the
        /// preview frame.
        /// </summary>
        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMRInstancePreviewGadget gadget = new GMRInstancePreviewGadget();
            gadget.SetSource(_item);
            return gadget;
        }

        public override void FlipItems(List<object> _targetItems, eAlignAxis _axis)
        {
            List<GMRInstance> items = _targetItems.Select(_item => _item as GMRInstance).Where(_item => _item != null).ToList();

            if(!items.Any())
                return;

            // Flipping negates the scale, so scaleX 2 becomes -2, and a second flip restores the
            // original value.
            UndoManager.DoUndoableAction(string.Format("Flip room item(s): {0}", _axis), items, () =>
            {
                if (_axis == eAlignAxis.Horizontal)
                {
                    foreach (GMRInstance item in items)
                    {
                        item.scaleX = -item.scaleX;
                    }

                }
                else
                {
                    foreach (GMRInstance item in items)
                    {
                        item.scaleY = -item.scaleY;
                    }
                }
            }, null);
        }
    }

    /// <summary>
    /// Same shape as the instance extension, applied to sprite graphics, but without a variable
    /// list.
    /// </summary>
    class RoomSpriteInspectorExt : RoomItemBaseInspectorExt
    {
        public override Type SupportedType => typeof(GMRSpriteGraphic);

        public override IEnumerable<InspectableAttribute> ExtraAttributes
        {
            get
            {
                yield return new InspectableAttribute("Inspector_AlignIcons")
                {
                    CustomLayout = "Inspector_AlignIconPanel",
                    Category = "Inspector_Category_Properties",
                    Order = 50
                };

                yield return new InspectableAttribute("Inspector_FlipIcons")
                {
                    CustomLayout = "Inspector_FlipIconPanel",
                    Category = "Inspector_Category_Properties",
                    Order = 160
                };
            }
        }

        public override bool HasPreviewGadget => true;

        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMRSpriteGraphicPreviewGadget gadget = new GMRSpriteGraphicPreviewGadget();
            gadget.SetSource(_item);
            return gadget;
        }

        public override void FlipItems(List<object> _targetItems, eAlignAxis _axis)
        {
            List<GMRSpriteGraphic> items = _targetItems.Select(_item => _item as GMRSpriteGraphic).Where(_item => _item != null).ToList();

            if (!items.Any())
                return;

            // Only GMRSpriteGraphic items are flipped here; other types in the selection are
            // skipped.
            UndoManager.DoUndoableAction(string.Format("Flip room item(s): {0}", _axis), items, () =>
            {
                if (_axis == eAlignAxis.Horizontal)
                {
                    foreach (GMRSpriteGraphic item in items)
                    {
                        item.scaleX = -item.scaleX;
                    }

                }
                else
                {
                    foreach (GMRSpriteGraphic item in items)
                    {
                        item.scaleY = -item.scaleY;
                    }
                }
            }, null);
        }
    }
    
    /// <summary>
    /// Declares no extra attributes, so only the inherited align panel is shown, along with the
    /// sequence preview.
    /// </summary>
    class RoomSequenceInspectorExt : RoomItemBaseInspectorExt
    {
        public override Type SupportedType => typeof(GMRSequenceGraphic);

        public override bool HasPreviewGadget => true;

        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMRSequenceGraphicPreviewGadget gadget = new GMRSequenceGraphicPreviewGadget();
            gadget.SetSource(_item);
            return gadget;
        }
    }

    class RoomTextItemInspectorExt : RoomItemBaseInspectorExt
    {
        public override Type SupportedType => typeof(GMRTextItem);

        public override bool ShowOpenEditor => false;

        GMRTextItem TextItemTarget => m_item as GMRTextItem;

        /// <summary>
        /// Maps a bool onto wrapMode: true means SplitWord and false means Word. Reading any other
        /// mode gives false, and writing false sets Word whatever the mode was.
        /// </summary>
        [InspectableAttribute("CanvasItem_WrapSplitWord", Category = "Inspector_Category_Properties", LocalisedDescription = "CanvasItem_WrapSplitWordTT", SameLine = true, Order = 325)]
        public bool splitWords
        {
            get
            {
                GMRTextItem textItem = TextItemTarget;
                if (textItem == null)
                    return false;

                return textItem.wrapMode == eTextWrapMode.SplitWord;
            }
            set
            {
                if(TextItemTarget != null)
                    TextItemTarget.wrapMode = value ? eTextWrapMode.SplitWord : eTextWrapMode.Word;
            }
        }

        public override void Update(IInspectorModule _module, IList<object> _targets)
        {
            // Runs the base tile and keepAspect logic first, because this override replaces it.
            base.Update(_module, _targets);

            IEnumerable<GMRTextItem> textItems = _targets.OfType<GMRTextItem>();

            if(textItems.Any())
            {
                IEnumerable<GMRTextItem> inFlexLayout = textItems.Where(_item => ((GMRItem)_item).flexProperties != null);

                // frameW, frameH and splitWords start enabled only if at least one selected text
                // item wraps.
                bool anyWrapped = textItems.Any(_ti => _ti.wrap);
                bool enableSize = anyWrapped;
                bool enableSizeY = anyWrapped;

                // Once any wrapped selection includes flex items, only those flex items decide the
                // frame sizes. Example: a single wrapped flex item that stretches width only gets
                // frameW disabled and frameH enabled.
                if (anyWrapped && inFlexLayout.Any())
                {
                    enableSize = inFlexLayout.Any(_item => _item.flexProperties.stretchWidth == false);
                    enableSizeY = inFlexLayout.Any(_item => _item.flexProperties.stretchHeight == false);
                }

                _module.DisableProperty("frameW", !enableSize, false);
                _module.DisableProperty("frameH", !enableSizeY, false);
                _module.DisableProperty("splitWords", !anyWrapped, false);
            }
        }
    }

}
