/*
 * Mirrors one room UI container as a tree of editor gadgets and keeps them positioned, animated
 * and drawn with the container's effect. The UIContainer property subscribes OnUILayerChange,
 * which raises RequiresUpdate when items or flex properties change and reloads the effect texture
 * when sampler or effect settings change. UpdateItems walks the container's resources against the
 * layout results, reusing existing panel and item gadgets, creating missing ones through
 * CreateItemGadget and destroying leftovers. UpdateItemGadget turns each item's anchor, stretch,
 * aspect, scale and tiling settings into pixel geometry, and CalculateItemInfo records its rotated
 * corners. Pre- and post-render hooks pass the effect and its texture to the active editor's edit
 * area.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Styles;
using RoomEditor;
using SolbeTec.Core;
#endregion Using Statements

namespace SolbeTec.Plugins.RoomEditor
{
    internal class RoomEditor_UILayer : GUIBase
    {
        /// <summary>
        /// Assigning the field directly would skip the subscription move done in the property
        /// setter, leaving OnUILayerChange attached to the old container and never attached to the
        /// new one.
        /// </summary>
        GMRUIContainer mUILayer; // don't access directly! use the property!

        public GMRUIContainer UIContainer
        {
            get => mUILayer;
            // Unsubscribes from the previous container before subscribing to the new one, so one
            // layer never listens to two containers; null is accepted, which is how Destroy
            // detaches.
            set
            {
                mUILayer?.StopWatchingForChange(OnUILayerChange);
                mUILayer = value;
                mUILayer?.StartWatchingForChange(OnUILayerChange);
            }
        }

        /// <summary>
        /// Null when the container is some other kind of GMRUIContainer; UpdateItems does nothing
        /// in that case.
        /// </summary>
        public GMRUILayer UILayer => UIContainer as GMRUILayer;

        /// <summary>
        /// Supplies the active room editor, the desktop id for layout lookups, the shared item-info
        /// map, the bounds-dirty flag and the active-effects check.
        /// </summary>
        RoomUIMan mRoomUIManOwner;

        /// <summary>
        /// Whenever this is non-null, post-render pops one clip rect from the scene and clears it.
        /// </summary>
        GMRFlexPanel m_currentClipPanel;

        TextureRef m_effectTex;
        /// <summary>
        /// Path the current effect texture was loaded from; SetEffectTexture compares against it so
        /// an unchanged path does not reload or release the texture.
        /// </summary>
        string m_effectTexPath;
        /// <summary>
        /// Set once an effect texture that was not yet loaded finishes loading.
        /// </summary>
        bool m_effectTexLoaded;

        /// <summary>
        /// Starts true so the first UpdateItems builds the gadgets; set again by item and
        /// flex-property changes and cleared at the start of UpdateItems.
        /// </summary>
        public bool RequiresUpdate { get; set; }

        public IList<UIItemGadget> ItemGadgets
        {
            // Builds a new list on every call by walking the gadget tree depth first; descent
            // stops at an item gadget, so only panel and other container gadgets are looked
            // inside.
            get
            {
                var itemGadgets = new List<UIItemGadget>();

                void TraverseGadgets(IList<GUIBase> _gadgets)
                {
                    foreach (var gadget in _gadgets)
                    {
                        if (gadget is UIItemGadget itemGadget)
                            itemGadgets.Add(itemGadget);
                        else
                            TraverseGadgets(gadget.Gadgets);
                    }
                }

                TraverseGadgets(Gadgets);
                return itemGadgets;
            }
        }

        /// <summary>
        /// The owner must be stored and the container assigned before UpdateEffectTexture, which
        /// reads the container's effect properties.
        /// </summary>
        public RoomEditor_UILayer(GMRUIContainer uiLayer, RoomUIMan owner)
        {
            mRoomUIManOwner = owner;
            UIContainer = uiLayer;

            // This layer itself does not handle mouse events.
            HandleMouseEvents = false;

            RequiresUpdate = true;

            UpdateEffectTexture();

            // Both hooks run on every render, not just the first.
            OnPreRender.DoEveryTime(UILayer_PreRender);
            OnPostRender.DoEveryTime(UILayer_PostRender);
        }

        /// <summary>
        /// Clearing the effect texture releases the reference count it took and disposes it;
        /// clearing the container unsubscribes the change handler.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            SetEffectTexture(null);
            UIContainer = null;
        }

        /// <summary>
        /// Applies the container's effect only when an edit area exists and the container
        /// implements IEffectLayer with a non-empty, enabled effect type.
        /// </summary>
        void UILayer_PreRender(TimeSpan _deltatime, rect _contentArea)
        {
            var editArea = mRoomUIManOwner?.ActiveRoomEditor?.RoomEditArea;

            if (editArea == null)
                return;

            var uiEffectLayer = UIContainer as GMRUIEffectLayer;
            var effectLayer = UIContainer as IEffectLayer;

            if (effectLayer == null || string.IsNullOrEmpty(effectLayer.effectType) || !effectLayer.effectEnabled)
                return;

            // A GMRUIEffectLayer is fully handled here through ApplyEffectLayer, which is why
            // post-render returns early for it; other effect layers get a pre/post render pair.
            if (uiEffectLayer != null)
            {
                editArea?.ApplyEffectLayer(effectLayer, m_effectTex, false);
            }
            else
                editArea.Layer_EffectPreRender(effectLayer, m_effectTex);
        }

        /// <summary>
        /// The clip pop happens before any early return so it runs whether or not an effect is
        /// active.
        /// </summary>
        void UILayer_PostRender(TimeSpan _deltatime, rect _contentArea)
        {
            if (m_currentClipPanel != null)
            {
                SolbeTec.Graphics.Scene.PopClipRect(1);
                m_currentClipPanel = null;
            }

            if (UIContainer is GMRUIEffectLayer)
                return;

            var effectLayer = UIContainer as IEffectLayer;

            if (effectLayer == null || string.IsNullOrEmpty(effectLayer.effectType) || !effectLayer.effectEnabled)
                return;

            var editArea = mRoomUIManOwner?.ActiveRoomEditor?.RoomEditArea;

            if (editArea == null)
                return;

            // Completes the pre-render half started by Layer_EffectPreRender for effect layers
            // that are not GMRUIEffectLayer.
            editArea.Layer_EffectPostRender(effectLayer, m_effectTex, false);
        }

        void OnUILayerChange(object _sender, string _property)
        {
            // Item or flex-property edits change geometry, so the gadgets must be rebuilt on the
            // next UpdateItems.
            if (_sender is GMRItem || _sender is InstanceFlexProps)
                RequiresUpdate = true;

            if (_sender is GMEffectProp effectProp)
            {
                // Only a sampler's value names a texture sprite, so other property edits leave the
                // texture alone.
                if (effectProp.type == eEffectPropType.Sampler && _property == "value")
                    UpdateEffectTexture();
            }
            else if (_sender is IEffectLayer effectLayer)
            {
                // Changing the effect type can change the default texture, and changing the
                // property list can add or remove the sampler, so both reload the texture and ask
                // the owner to recheck active effects.
                if (_property == "effectType" || _property == "properties")
                {
                    UpdateEffectTexture();
                    RequireRender = true;
                    mRoomUIManOwner?.CheckForActiveEffects();
                }
                else if (_property == "effectEnabled")
                {
                    mRoomUIManOwner?.CheckForActiveEffects();
                }
            }
        }

        /// <summary>
        /// Uses the editor's animation head as elapsed time and pushes it to every item gadget met
        /// during the traversal; does nothing without an active editor.
        /// </summary>
        public void UpdateAnimations(bool _playing)
        {
            var editor = mRoomUIManOwner.ActiveRoomEditor;

            if (editor == null)
                return;

            double totaltime = editor.AnimationHead;

            TraverseGadgets(_g =>
            {
                if (_g is UIItemGadget itemGadget)
                    UpdateItemAnimation(itemGadget.ImageInfo, totaltime, _playing);

                return true;
            }, true);
        }

        /// <summary>
        /// Chooses the sequence, start head and speed from the item type; any other type, such as
        /// text, leaves the sequence null and returns without touching the gadget.
        /// </summary>
        private void UpdateItemAnimation(ImageInfo info, double totaltime, bool _isPlaying)
        {
            GMRItem item = info.Controller;

            float headPos = 0.0f;
            GMSequence seq = null;
            float speed = 0.0f;

            if (item is GMRSpriteGraphic)
            {
                GMRSpriteGraphic sprite = item as GMRSpriteGraphic;

                seq = sprite.spriteId?.sequence;

                if (seq == null)
                    return;

                // Sprite graphics start from their head position and scale the sequence speed by
                // their own animation speed.
                headPos = sprite.headPosition;
                speed = seq.playbackSpeed * sprite.animationSpeed;
            }
            else if (item is GMRInstance)
            {
                GMRInstance inst = item as GMRInstance;

                seq = inst.SpriteResource?.sequence;

                if (seq == null)
                    return;

                speed = seq.playbackSpeed * inst.imageSpeed;
                // Instances use their image index as the start head and their image speed as the
                // multiplier.
                headPos = inst.imageIndex;
            }
            else if (item is GMRSequenceGraphic)
            {
                GMRSequenceGraphic seqGraphic = item as GMRSequenceGraphic;

                seq = seqGraphic.sequenceId;

                if (seq == null)
                    return;

                speed = seq.playbackSpeed * seqGraphic.animationSpeed;
                headPos = seqGraphic.headPosition;
            }

            if (seq == null)
                return;

            var speedType = seq.playbackSpeedType;

            float trueHead;
            // Wraps a negative head into the sequence: length 10 with head -3 gives -3 % 10 = -3,
            // then 10 + -3 = 7; head -13 also gives 7.
            if (headPos < 0.0f && seq.length > 0.0f)
                trueHead = seq.length + (headPos % seq.length);
            else
                trueHead = headPos;

            float trueSpeed = speed;

            // Frames-per-second speeds are scaled by the project's game speed option; with speed
            // 1, game speed 60, head 2 and elapsed 0.5, frame = 2 + 0.5 × 60 = 32.
            if (speedType == eAnimSpeedType.FramesPerSecond)
                trueSpeed = (float)(trueSpeed * (ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions().option_game_speed));

            float frame = trueHead + (float)(totaltime * trueSpeed);
            float length = seq.length;

            var imageInfoGadget = info.Gadget as UIItemGadget;

            var sequenceCanvas = imageInfoGadget?.ItemGadget as SequenceCanvas;

            // Only sequence canvases are updated, so a text gadget is never changed here.
            if (sequenceCanvas != null)
            {
                sequenceCanvas.IsSequencePlaying = _isPlaying;

                // When not playing, the canvas is rewound before the computed head is displayed.
                if (!_isPlaying)
                    sequenceCanvas.Rewind();

                sequenceCanvas.DisplaySequence(SequencePlayback.GetHead(seq, frame));

                imageInfoGadget.RequireRender = true;
            }
        }

        /// <summary>
        /// Rebuilds the gadget tree from the layer's resources, reusing gadgets found in the
        /// current tree so existing canvases and bindings survive a rebuild.
        /// </summary>
        public void UpdateItems()
        {
            if (UILayer == null)
                return;

            RequiresUpdate = false;

            // Panel gadgets are reused in traversal order; item gadgets are keyed by their
            // resource, and the indexer keeps the last gadget found for a resource.
            var panelGadgets = new List<FlexPanelGadget>();
            var itemGadgets = new Dictionary<GMRItem, UIItemGadget>();
            TraverseGadgets(_g =>
            {
                if (_g is FlexPanelGadget panelGadget)
                    panelGadgets.Add(panelGadget);
                else if (_g is UIItemGadget itemGadget)
                    itemGadgets[itemGadget.Resource] = itemGadget;

                return true;
            }, true);

            var activeRoomEd = mRoomUIManOwner?.ActiveRoomEditor;

            // Without an active editor, animations are laid out at time zero.
            float animTime = activeRoomEd != null ? activeRoomEd.AnimationHead : 0.0f;

            var layoutResults = YogaNodeManager.Instance.GetLayoutResults(UILayer, mRoomUIManOwner.DesktopId);

            // If the layer has no layout entry, the root rect keeps its default value.
            layoutResults.NodeRects.TryGetValue(UILayer, out var rootRect);

            void TraverseUIResources(IList<ResourceBase> items, GUIBase _parentGadget, rect _parentRect)
            {
                foreach (var item in items)
                {
                    if (item is GMRFlexPanel panel)
                    {
                        // The panel's own layout rect becomes the parent rect for its children,
                        // whether or not the panel gets a gadget.
                        layoutResults.NodeRects.TryGetValue(panel, out var rect);

                        // Only clipping panels get a gadget of their own; non-clipping panels add
                        // their children straight to the current parent gadget while still using
                        // the panel's rect for anchoring.
                        if (panel.clipContent)
                        {
                            FlexPanelGadget panelGadget;
                            if (panelGadgets.Any())
                            {
                                // Takes the first unused panel gadget and removes it from the pool
                                // so it cannot be handed out twice or destroyed afterwards.
                                panelGadget = panelGadgets[0];
                                panelGadgets.RemoveAt(0);
                            }
                            else
                            {
                                panelGadget = new FlexPanelGadget(panel);
                            }

                            // Rebinds a reused gadget, since it may have belonged to a different
                            // panel before.
                            panelGadget.FlexPanel = panel;
                            _parentGadget.AddGadget(panelGadget, 0);

                            panelGadget.Rect = rect;

                            TraverseUIResources(panel.children, panelGadget, rect);
                        }
                        else
                        {
                            TraverseUIResources(panel.children, _parentGadget, rect);
                        }
                    }
                    else if (item is GMRItem gmrItem)
                    {
                        // Ignored items get no gadget, so any existing gadget for them stays in
                        // the pool and is destroyed below.
                        if (gmrItem.ignore)
                            continue;

                        UIItemGadget itemGadget;
                        // Removing a reused gadget from the dictionary marks it as still in use;
                        // whatever remains after the traversal is destroyed.
                        if (!itemGadgets.TryGetValue(gmrItem, out itemGadget))
                            itemGadget = CreateItemGadget(gmrItem);
                        else
                            itemGadgets.Remove(gmrItem);

                        _parentGadget.AddGadget(itemGadget, 0);

                        UpdateItemGadget(itemGadget.ImageInfo, _parentRect);
                        // Without an active room editor, items are shown as not playing.
                        UpdateItemAnimation(itemGadget.ImageInfo, animTime, activeRoomEd != null && activeRoomEd.PlayAnimation);
                    }
                }
            }

            // Starts at this layer as the parent gadget, with the layer's layout rect as the
            // anchoring area.
            TraverseUIResources(UILayer.children, this, rootRect);

            // Destroy any extra gadgets
            foreach (var panel in panelGadgets)
            {
                panel.Destroy();
            }

            foreach (var item in itemGadgets.Values)
            {
                item.Destroy();
            }

        }

        /// <summary>
        /// Text items get a text gadget; every other item gets a sequence canvas, and both are
        /// wrapped in a UIItemGadget whose ImageInfo links back to the item.
        /// </summary>
        private UIItemGadget CreateItemGadget(GMRItem _item)
        {
            var info = new ImageInfo() { Controller = _item };

            // Create the underlying gadget
            GUIBase itemGadgetInner = null;
            if (_item is GMRTextItem)
            {
                var textGadget = new TextItemGadget(_item as GMRTextItem);
                textGadget.TextRenderParams = new TextItemGadget.RenderParams();

                // Placeholder 16-pixel size at the origin; UpdateItemGadget sets the real
                // geometry.
                textGadget.Width = new GUIMeasurement(16.0f, eGUIMeasurementMode.Pixel);
                textGadget.Height = new GUIMeasurement(16.0f, eGUIMeasurementMode.Pixel);
                textGadget.Left = new GUIMeasurement(0, eGUIMeasurementMode.Pixel);
                textGadget.Top = new GUIMeasurement(0, eGUIMeasurementMode.Pixel);

                itemGadgetInner = textGadget;
            }
            else
            {
                var itemSequenceCanvas = new SequenceCanvas();

                // Binds to the bound sequence's tracks; mouse handling is removed so the canvas
                // does not capture editor input.
                itemSequenceCanvas.BindPropertyName = "tracks";
                itemSequenceCanvas.GUIFlags &= ~eGUIFlags.HandleMouseEvents;
                itemSequenceCanvas.CacheInView = false;

                itemGadgetInner = itemSequenceCanvas;

                // Track all sequences for animating. Sprites inside instances are poked
                // manually, due to optimisations.
                if (_item is GMRSequenceGraphic)
                {
                    RoomSequenceHelper.AllSequences.Add(info);

                    // Removing the info when the canvas is destroyed keeps the shared list from
                    // holding dead gadgets.
                    itemSequenceCanvas.OnDestroyed.DoEveryTime(a => RoomSequenceHelper.AllSequences.Remove(info));
                }
            }

            UIItemGadget ret = new UIItemGadget(info, itemGadgetInner);
            info.Gadget = ret;

            // Bind the gadget to the controller
            mRoomUIManOwner.m_itemInfoMap[_item] = info;

            ret.OnDestroyed.DoEveryTime(_g =>
            {
                var gadget = _g as UIItemGadget;
                var infoMap = mRoomUIManOwner.m_itemInfoMap;

                // Removes the entry only if it still points to this gadget's info, so destroying
                // an old gadget does not drop the mapping of a newer one for the same item.
                if (infoMap.TryGetValue(_item, out var _itemGadget) && gadget.ImageInfo == _itemGadget)
                    infoMap.Remove(_item);
            });

            return ret;
        }

        /// <summary>
        /// Computes an item's on-screen rect, origin, scale, rotation and tiling inside the parent
        /// rect and writes them to the gadget, its inner canvas or text gadget, and the ImageInfo.
        /// </summary>
        void UpdateItemGadget(ImageInfo _this, rect _parentRect)
        {
            // Any geometry change invalidates the owner's cached item bounds.
            mRoomUIManOwner.m_roomItemBoundsDirty = true;

            GMRItem resource = _this.Controller;
            var gadget = _this.Gadget as UIItemGadget;

            GUIBase gadgetInner = gadget.ItemGadget;

            var flexProps = resource.flexProperties;

            // Items without flex properties keep their previous geometry.
            if (flexProps == null)
                return;

            var seqCanvas = gadgetInner as SequenceCanvas;
            var textGadget = gadgetInner as TextItemGadget;

            GMSequence sequence = null;
            float head = 0.0f;

            GMRSequenceGraphic seqGraphic = resource as GMRSequenceGraphic;

            GMRTextItem textItem = resource as GMRTextItem;

            GMRSpriteGraphic spriteGraphic = resource as GMRSpriteGraphic;

            rect seqArea = new rect();
            uint colour;
            // Defaults of 16 by 16 with zero origin remain when an instance or sprite graphic has
            // no sprite.
            float seqWidth = 16.0f;
            float seqHeight = 16.0f;
            float xOrigin = 0.0f;
            float yOrigin = 0.0f;
            float xScale = 1.0f;
            float yScale = 1.0f;
            float rotation = 0.0f;

            if (resource is GMRInstance)
            {
                GMRInstance instance = resource as GMRInstance;

                GMObject obj = instance.objectId;

                _this.Source = obj;

                GMSprite instObj = instance.SpriteResource;

                if (instObj != null)
                {
                    sequence = instObj.sequence;
                    // Only set when the instance has a sprite; otherwise the previous playback
                    // speed on the info stays.
                    _this.PlaybackSpeed = sequence.playbackSpeed * instance.imageSpeed;
                    head = instance.imageIndex;

                    // Instances can't crop sprites
                    seqWidth = instObj.width;
                    seqHeight = instObj.height;
                    xOrigin = instObj.xorigin;
                    yOrigin = instObj.yorigin;
                }

                colour = instance.colour;
                xScale = instance.scaleX;
                yScale = instance.scaleY;
                rotation = instance.rotation;
            }
            else if (resource is GMRSpriteGraphic)
            {
                GMRSpriteGraphic sprite = resource as GMRSpriteGraphic;

                GMSprite resSprite = sprite.spriteId;

                _this.Source = resSprite;

                if (resSprite != null)
                {
                    sequence = resSprite.sequence;
                    _this.PlaybackSpeed = sequence.playbackSpeed * sprite.animationSpeed;

                    seqWidth = resSprite.width;
                    seqHeight = resSprite.height;
                    xOrigin = resSprite.xorigin;
                    yOrigin = resSprite.yorigin;
                }

                head = sprite.headPosition;
                colour = sprite.colour;
                xScale = sprite.scaleX;
                yScale = sprite.scaleY;
                rotation = sprite.rotation;
            }
            else if (resource is GMRSequenceGraphic)
            {
                GMRSequenceGraphic sequenceGraphic = resource as GMRSequenceGraphic;

                GMSequence sequenceItem = sequenceGraphic.sequenceId;
                sequence = sequenceItem;

                _this.Source = sequenceItem;
                if (sequence != null)
                    _this.PlaybackSpeed = sequence.playbackSpeed * sequenceGraphic.animationSpeed;
                head = sequenceGraphic.headPosition;
                colour = sequenceGraphic.colour;
                xScale = sequenceGraphic.scaleX;
                yScale = sequenceGraphic.scaleY;
                rotation = sequenceGraphic.rotation;

                if (sequenceItem != null)
                {
                    if (seqCanvas.BoundObject != sequenceItem)
                        seqCanvas.BindModelObject(sequenceItem);

                    // The sequence's visible area can extend beyond its origin, so the origin is
                    // rebased to the area's top-left corner: origin 8 with area left -4 gives
                    // xOrigin 12.
                    seqArea = sequenceItem.adapter<GMSequenceAdapter>().GetSequenceArea(seqCanvas);
                    seqWidth = seqArea.w;
                    seqHeight = seqArea.h;
                    xOrigin = sequenceItem.xorigin - seqArea.left;
                    yOrigin = sequenceItem.yorigin - seqArea.top;
                }
            }
            else if (resource is GMRTextItem)
            {
                // Text size comes from the laid-out text area of the gadget.
                point layoutSize = textGadget.GetTextArea();
                seqWidth = layoutSize.x;
                seqHeight = layoutSize.y;
                colour = textItem.colour;
                xScale = textItem.scaleX;
                yScale = textItem.scaleY;
                rotation = textItem.rotation;
            }
            else
            {
                // Unknown item kinds are left untouched, after only marking bounds dirty.
                return;
            }

            var anchor = flexProps.anchor;
            // The anchor encodes row × 3 + column: anchor 5 gives column 2 (right) and row 1
            // (centre); any column or row other than 0 or 1 falls through to right or bottom.
            int xAnchor = (int)anchor % 3;
            int yAnchor = (int)anchor / 3;

            var parentCentre = _parentRect.Centre();

            float x0;
            float y0;

            if (xAnchor == 0)
                x0 = _parentRect.left;
            else if (xAnchor == 1)
                x0 = parentCentre.x;
            else // (xAnchor == 2)
                x0 = _parentRect.right;

            if (yAnchor == 0)
                y0 = _parentRect.top;
            else if (yAnchor == 1)
                y0 = parentCentre.y;
            else // (yAnchor == 2)
                y0 = _parentRect.bottom;

            bool stretchWidth = flexProps.stretchWidth;
            bool stretchHeight = flexProps.stretchHeight;

            // Tiling applies only to sprite graphics that stretch on neither axis.
            bool validTiledItem = !stretchWidth && !stretchHeight && spriteGraphic is not null;

            bool tileHorz = flexProps.tileH && validTiledItem;
            bool tileVert = flexProps.tileV && validTiledItem;

            // Natural size times the absolute scale; a flip is applied later through the sign, not
            // through the width.
            float w = seqWidth * Math.Abs(xScale);
            float x = x0 + resource.x;

            if (stretchWidth)
            {
                // Stretching fills the parent extent on that axis and drops rotation, which the
                // fill could not keep.
                w = _parentRect.w;
                rotation = 0.0f;
            }

            float h = seqHeight * Math.Abs(yScale);
            float y = y0 + resource.y;

            if (stretchHeight)
            {
                h = _parentRect.h;
                rotation = 0.0f;
            }

            // Keeps proportions by deriving the other axis: a 32×16 item (aspect 2) stretched both
            // ways in a 100×100 parent is wide since 2 > 1, so h = 100 / 2 = 50; wrapped text is
            // skipped because its layout area comes from the parent.
            if (flexProps.keepAspect && (stretchWidth || stretchHeight) && textItem?.wrap != true)
            {
                float aspectRatio = seqWidth / seqHeight;

                bool isWide = stretchWidth;

                if (stretchWidth && stretchHeight)
                {
                    float parentAspectRatio = _parentRect.w / _parentRect.h;
                    isWide = aspectRatio > parentAspectRatio;
                }

                if (isWide)
                    h = w / aspectRatio;
                else
                    w = h * aspectRatio;
            }

            // Image scale is the final size over the natural size; the sign of the item's scale is
            // restored only on unstretched axes, so stretched axes lose any flip.
            float xImageScale = w / seqWidth;

            if (!stretchWidth)
                xImageScale *= Math.Sign(xScale);

            float yImageScale = h / seqHeight;

            if (!stretchHeight)
                yImageScale *= Math.Sign(yScale);

            float renderXScale = xScale;
            float renderYScale = yScale;

            if (textItem is not null)
            {
                float layoutWidth = seqWidth;
                float layoutHeight = seqHeight;

                // We must treat the flex panel size as the layout area in the case of wrapped text
                if (textItem.wrap)
                {
                    // With wrapping, the stretched axis keeps the item's own scale and the text
                    // lays out across the parent extent instead of being scaled to it.
                    if (flexProps.stretchWidth)
                    {
                        xImageScale = xScale;

                        layoutWidth = _parentRect.w;
                    }

                    if (flexProps.stretchHeight)
                    {
                        yImageScale = yScale;

                        layoutHeight = _parentRect.h;
                    }
                }

                // Texts don't support per-axis flipping for some reason
                textItem.GetOriginPos(layoutWidth, layoutHeight, out xOrigin, out yOrigin);
            }

            // Origin in pixels after scaling, so rotation and tiling work in the same units as the
            // rect.
            var origin = new point(xOrigin * xImageScale, yOrigin * yImageScale);

            // Signed extents carry the flip into the item rect on unstretched axes.
            float iw = stretchWidth ? w : (w * Math.Sign(xScale));
            float ih = stretchHeight ? h : (h * Math.Sign(yScale));

            // One tile is the sprite at its natural size times the absolute scale.
            float tileWidth = seqWidth * Math.Abs(xScale);
            float tileHeight = seqHeight * Math.Abs(yScale);

            float xTileOffset = 0.0f;
            float yTileOffset = 0.0f;
            int xTileCount = 1;
            int yTileCount = 1;

            if (tileHorz && tileWidth != 0.0f)
            {
                // Distance from the parent's left edge to the tile grid, pushed to zero or below
                // so the first tile starts at or before the edge; negative scale measures from the
                // far side of the tile.
                float pixelsMissingX = (((xScale > 0.0f ? x - origin.x : x - tileWidth - origin.x) - _parentRect.left) % tileWidth);

                if (pixelsMissingX > 0.0f)
                    pixelsMissingX -= tileWidth;

                // Example: left 0, width 100, x 30, origin 0, scale 1, tile 40: 30 % 40 = 30,
                // minus 40 gives -10; count = ceil((100 + 10) / 40) = 3, with tiles at -10, 30 and
                // 70 covering the parent.
                xTileCount = (int)Math.Ceiling((_parentRect.w - pixelsMissingX) / tileWidth);

                xTileOffset = (xScale > 0) ? (pixelsMissingX + origin.x) : (pixelsMissingX + tileWidth + origin.x);

                // A tiled axis spans the whole parent, and the grid offset replaces the origin.
                x = _parentRect.left;
                iw = _parentRect.w;
                origin.x = 0.0f;
            }

            if (tileVert && tileHeight != 0.0f)
            {
                // Same grid alignment as horizontally, measured from the parent's top edge.
                float pixelsMissingY = (((yScale > 0.0f ? y - origin.y : y - tileHeight - origin.y) - _parentRect.top) % tileHeight);

                if (pixelsMissingY > 0.0f)
                    pixelsMissingY -= tileHeight;

                yTileCount = (int)Math.Ceiling((_parentRect.h - pixelsMissingY) / tileHeight);

                yTileOffset = (yScale > 0) ? (pixelsMissingY + origin.y) : (pixelsMissingY + tileHeight + origin.y);

                y = _parentRect.top;
                ih = _parentRect.h;
                origin.y = 0.0f;
            }

            // The item info is computed before any sequence-origin shift below, so it keeps the
            // unshifted position.
            CalculateItemInfo(_this, new rect(x, y, iw, ih, true), rotation, origin);

            _this.ParentRect = _parentRect;

            // Tiling is given the axis-aligned bounds of the rotated area.
            rect bounds = RoomItemHelper.CalculateAABounds(_this.Area);

            gadget.SetTiling(xTileCount, yTileCount, tileWidth, tileHeight, bounds, xTileOffset, yTileOffset);

            // set up the item
            if (seqGraphic is not null && sequence != null)
            {
                // We need to calc these here else the positioning is off
                x -= (sequence.xorigin * xImageScale);
                y -= (sequence.yorigin * yImageScale);
            }

            // Left and top are absolute pixels, after any tiling or sequence-origin adjustment.
            gadget.Left = new GUIMeasurement(x, eGUIMeasurementMode.Pixel);
            gadget.Top = new GUIMeasurement(y, eGUIMeasurementMode.Pixel);

            gadget.Width = new GUIMeasurement(w, eGUIMeasurementMode.Pixel);
            gadget.Height = new GUIMeasurement(h, eGUIMeasurementMode.Pixel);

            if (seqCanvas != null)
            {
                // Set up the sequence rendering
                if (sequence != null)
                {
                    _this.PlaybackType = sequence.playbackSpeedType;

                    // don't bother with negative frames!
                    if (head < 0.0f && sequence.length > 0.0f)
                        _this.m_headOffset = sequence.length + (head % sequence.length);
                    else
                        _this.m_headOffset = head;
                }

                seqCanvas.IgnoreItemOriginX = false;
                seqCanvas.IgnoreItemOriginY = false;

                // Tiled axes use the raw scale because each tile is drawn at natural size times
                // scale; other axes use the image scale that fits the final size.
                seqCanvas.RootScaleX = tileHorz ? xScale : xImageScale;
                seqCanvas.RootScaleY = tileVert ? yScale : yImageScale;
                seqCanvas.RootRotation = rotation;
                seqCanvas.RootColor = new Colour(colour);

                // Rebinds only when the sequence differs; with no sequence the canvas is unbound.
                if (seqCanvas.BoundObject != sequence)
                {
                    if (sequence != null)
                        seqCanvas.BindModelObject(sequence);
                    else
                        seqCanvas.UnbindModelObject();
                }
            }
            else if (textGadget != null)
            {
                TextItemGadget.RenderParams textRenderParams = textGadget.TextRenderParams;

                textRenderParams.ScaleX = tileHorz ? xScale : xImageScale;
                textRenderParams.ScaleY = tileVert ? yScale : yImageScale;
                textRenderParams.Rotation = rotation;
                textRenderParams.OriginX = xOrigin;
                textRenderParams.OriginY = yOrigin;

                // Wrapped, stretched text gets a frame of the parent extent divided by the scale,
                // so after scaling it wraps at the parent edge: width 200 with scale 2 gives 100;
                // otherwise 0.
                var frameWidth = textItem.wrap && flexProps.stretchWidth ? (_parentRect.w / xScale) : 0.0f;
                var frameHeight = textItem.wrap && flexProps.stretchHeight ? (_parentRect.h / yScale) : 0.0f;

                textGadget.SetFrameSize(frameWidth, frameHeight);
            }

            // We can't use UpdateGadget or UpdateGadgetBindings here as the parent gadget's transform
            // is not up-to-date, we only want to sync the properties of just this gadget, so we don't use
            // it's parents as reference
            EarlyUpdateGadget(gadgetInner, false, true);
        }

        /// <summary>
        /// Records the item's anchor position and its four corners rotated about that point by the
        /// pixel origin, in the order top-left, top-right, bottom-right, bottom-left before
        /// rotation.
        /// </summary>
        private void CalculateItemInfo(ImageInfo info, rect _r, float _rot, point _origin)
        {
            // The rotation is negated before conversion to radians, which sets the direction the
            // corners turn.
            float rotRadians = MathHelper.DegreesToRadians(-_rot);

            var cosRot = Math.Cos(rotRadians);
            var sinRot = Math.Sin(rotRadians);

            // Edge vectors along the rotated width and height; corners are formed by adding them
            // to the first corner.
            var width = new point((float)(_r.w * cosRot), (float)(_r.w * sinRot));
            var height = new point((float)(-_r.h * sinRot), (float)(_r.h * cosRot));

            var xy0 = new point(_r.x, _r.y);
            info.Position = new point(xy0);

            // The origin is rotated and subtracted so the item turns about its anchor point: with
            // no rotation, rect (10, 20, 30, 40) and origin (5, 5) give corners (5,15), (35,15),
            // (35,55) and (5,55).
            var originOffset = new point((float)((_origin.x * cosRot) - (_origin.y * sinRot)), (float)((_origin.x * sinRot) + (_origin.y * cosRot)));

            xy0 -= originOffset;

            point[] area = new point[4]
            {
                xy0,
                xy0 + width,
                xy0 + width + height,
                xy0 + height
            };

            info.Area = area;
            info.Rotation = _rot;
            info.AreaRect = _r;
        }

        /// <summary>
        /// Takes the first sampler property of the effect; a named sprite uses its first frame's
        /// composite image, and an empty or unknown name falls back to the effect type's default
        /// texture.
        /// </summary>
        void UpdateEffectTexture()
        {
            var effectLayer = (UIContainer as IEffectLayer);

            string effectType = effectLayer.effectType;

            GMEffectProp prop = effectLayer.properties.FirstOrDefault(_prop => _prop.type == eEffectPropType.Sampler);

            string texPath = null;
            if (prop != null)
            {
                string sprName = prop.value;

                GMSprite sprite = null;
                if (!string.IsNullOrEmpty(sprName))
                    sprite = ProjectInfo.Current.FindResourceByName(sprName) as GMSprite;

                // A sprite that is found but has no frames leaves the path null, which releases
                // any current texture.
                if (sprite != null)
                {
                    if (sprite.frames.Any())
                        texPath = sprite.frames[0].GetFullCompositePath();
                }
                else
                {
                    texPath = RoomEffectsManager.GetDefaultEffectTex(effectType);
                }
            }

            // Without a sampler property the path stays null and any current texture is released.
            SetEffectTexture(texPath);
        }

        /// <summary>
        /// Replaces the effect texture only when the path changes, releasing the old one before
        /// loading the new one; null and empty paths both mean no texture.
        /// </summary>
        void SetEffectTexture(string _path)
        {
            // Normalising empty to null makes an empty path compare equal to no texture.
            if (string.IsNullOrEmpty(_path))
                _path = null;

            if (_path != m_effectTexPath)
            {
                if (m_effectTex != null)
                {
                    // BAD, BAD, BAD
                    // This is the way effects are handled on the framework, but
                    // is a total pain to deal with in the RE
                    m_effectTex.GetActualTexture().ImageRef.DecRefCount();

                    // The old texture is released before the new path is stored, so a failed load
                    // afterwards does not leave the previous texture referenced.
                    m_effectTex.Dispose();
                    m_effectTex = null;
                }

                m_effectTexPath = _path;

                if (_path != null)
                {
                    m_effectTex = TextureManager.Load(_path);

                    // Loading this way can unload the sprite, so we
                    // need to take a ref to keep it around whilst in use
                    m_effectTex.GetActualTexture().ImageRef.IncRefCount();

                    // A texture that is not loaded yet sets the loaded flag once, when its load
                    // completes.
                    if (!m_effectTex.IsLoaded)
                    {
                        m_effectTex.OnLoad.DoOnce(a => m_effectTexLoaded = true);
                    }
                }
            }
        }
    }
}
