/*
 * Draws a selection frame gadget around a room item in the editor and keeps its size and position
 * in step with the item. The abstract base holds the shared bounds maths, and three subclasses
 * supply rotation, size and origin for instances, plain graphics and sprite graphics.
 * UpdateProperties is the entry point: it queues destruction for missing or ignored items and
 * keeps the gadget subscribed to its item's layer so that deleting the layer destroys it. It then
 * takes either the UI-layout path, which reads from the room UI manager, or the subclass path.
 * Bounds are worked out in room coordinates, kept in LocalAxisAlignedBounds, and turned into
 * screen pixels with the gadget adjustment offset and zoom.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.RoomEditor
{
    // Base class for any of this which we want to draw a gadget render around
    public abstract class RoomEditor_SelectedItem : RoomEditor_BoundOverlayGadget
    {
        /// <summary>
        /// Room-space axis-aligned box of the item, rewritten at the end of every bounds update.
        /// Unlike Left/Top/Width/Height it has no gadget offset or zoom applied.
        /// </summary>
        public rect LocalAxisAlignedBounds = new rect();

        /// <summary>
        /// Backing field for BoundLayer; change it only through the property so the OnDeleted
        /// subscription moves with it.
        /// </summary>
        private GMRLayer m_boundLayer;

        public abstract RoomItemInfo GetRoomItemInfo();

        internal RoomEditorModule RoomModule { get; set; }

        [CSS("default_pixel_width", "default width in pixels for instances which have no associated sprite")]
        public int DefaultWidth { get; set; }

        [CSS("default_pixel_height", "default height in pixels for instances which have no associated sprite")]
        public int DefaultHeight { get; set; }

        [CSS("render_aabb", "Render the axis aligned bounding box rather than the object aligned bounding box")]
        public bool RenderAABB { get; set; }

        public virtual GMRItem RoomItem { get { return BoundObject as GMRItem; } }

        public Colour FrozenColour { get; set; }

        public Colour EditableColour { get; set; }

        public abstract float GetRotation();

        public abstract point GetDimensions();

        public abstract point GetLocalDimensions();

        public abstract point GetOriginalDimensions();

        public abstract point GetLocalOrigin();

        protected abstract void UpdateProperties_Internal(bool _layoutUpdate);

        /// <summary>
        /// Setting the same layer again does nothing, so the handler is never attached twice.
        /// Changing the layer unhooks the old one first, so deleting a layer the item has left no
        /// longer destroys this gadget. Null just clears the subscription.
        /// </summary>
        public GMRLayer BoundLayer
        {
            get { return m_boundLayer; }
            set
            {
                if (value != m_boundLayer)
                {
                    // Remove from old layer
                    if (m_boundLayer != null)
                    {
                        m_boundLayer.OnDeleted -= SelectedItem_OnLayerDeleted;
                    }

                    m_boundLayer = value;

                    // Set up with new layer
                    if (m_boundLayer != null)
                    {
                        m_boundLayer.OnDeleted += SelectedItem_OnLayerDeleted;
                    }
                }
            }
        }

        /// <summary>
        /// Items the user can edit get opaque white and frozen items get half-alpha white;
        /// UpdateProperties picks between them through CanEdit.
        /// </summary>
        public RoomEditor_SelectedItem() : base("room_selected_item")
        {
            // Default colours
            EditableColour = Colour.White;
            FrozenColour = Colour.HALFALPHA_White;

            // Default style
            StyleName = "room_editor_selected_item";
            // OnRender is left with no listeners once construction finishes.
            OnRender.ClearListeners();
        }

        /// <summary>
        /// With RenderAABB set, the screen-aligned margin rect is drawn as is. Otherwise a frame of
        /// the item's own unrotated size is centred on the content centre, grown by the same
        /// margins, and rotated about that centre. Example: content (10,20,100,50), margin rect
        /// (5,15,110,60), dimensions 80x30 give centre (60,45) and margins 10 and 10. The rect
        /// starts at (60,45) with size 90x40. x becomes 60-(40+5)=15 and y becomes 45-(15+5)=25, so
        /// it spans 15..105, centred on 60.
        /// </summary>
        public void SelectedItem_Render(TimeSpan _delta, rect _content)
        {
            ResourceBase item = BoundItem as ResourceBase;

            if (RenderAABB)
            {
                RenderContent(_delta, MarginRenderRect);
                return;
            }

            float rotation = GetRotation();

            point origin = _content.Centre();

            point dimensions = GetDimensions();

            // Need to draw around the aabb of the rotated item - calc margins to obtain frame of reference
            rect itemMargins = MarginRenderRect;
            // Total margin on each axis: left plus right, top plus bottom.
            float xMargin = itemMargins.w - _content.w;
            float yMargin = itemMargins.h - _content.h;

            rect availableRect = new rect(origin.x, origin.y, dimensions.x + xMargin, dimensions.y + yMargin, true);

            // Offset to account for origin at middle
            availableRect.x -= dimensions.x * 0.5f + (_content.x - itemMargins.x);
            availableRect.y -= dimensions.y * 0.5f + (_content.y - itemMargins.y);

            // Translate the centre to zero, rotate by the negated angle (the same sign rule as
            // SetAxisAlignedBounds), then translate back, so the frame turns about its own centre.
            if (rotation != 0)
            {
                Scene.PushMatrix(Matrix4.CreateTranslation(-origin.x, -origin.y, 0)
                      * Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-rotation))
                      * Matrix4.CreateTranslation(origin.x, origin.y, 0));
            }

            RenderContent(_delta, availableRect);

            // The pop must follow the same test as the push so the scene matrix stack stays
            // balanced.
            if (rotation != 0)
            {
                Scene.PopMatrix();
            }
        }

        /// <summary>
        /// Events from any layer other than the current BoundLayer are ignored.
        /// </summary>
        private void SelectedItem_OnLayerDeleted(object _sender)
        {
            if (_sender == BoundLayer)
            {
                Destroy();
            }
        }

        /// <summary>
        /// A missing or ignored item is destroyed only after the next layout pass; the rest of this
        /// call still runs. For a null item that means the subclass path, which checks for null
        /// itself. The bound layer is refreshed only while the gadget belongs to a room. Items with
        /// flexProperties are sized from the UI manager instead of from their resource.
        /// </summary>
        public override void UpdateProperties(bool _layoutUpdate)
        {
            GMRItem instance = BoundItem as GMRItem;
            if (instance == null || instance.ignore)
            {
                WindowManager.OnPostLayout.DoOnce(() => { Destroy(); });
            }

            if (ParentRoom != null && instance != null)
            {
                BoundLayer = instance.parent as GMRLayer;
            }

            // Resize appropriately
            if (instance?.flexProperties != null)
            {
                UpdateUIItemProperties(_layoutUpdate);
            }
            else
            {
                UpdateProperties_Internal(_layoutUpdate);
            }
        }

        /// <summary>
        /// Does nothing if the UI manager has no info or area for the item. Screen values are (room
        /// value + gadget offset) * zoom. Example: area left 10, top 20, size 50x30, offset (5,-4),
        /// zoom 2 gives Left 30, Top 32, Width 100, Height 60. LocalAxisAlignedBounds keeps the
        /// unzoomed 10,20,50,30. Unlike SetAxisAlignedBounds, this assigns every value even when it
        /// is unchanged.
        /// </summary>
        private void UpdateUIItemProperties(bool _layoutUpdate)
        {
            GMRItem instance = BoundItem as GMRItem;
            ImageInfo info = RoomModule?.RoomUIMan?.GetInfoForItem(instance);

            if (info?.Area == null)
            {
                return;
            }

            ContentColour = instance.CanEdit() ? EditableColour : FrozenColour;

            rect area = RoomItemHelper.CalculateAABounds(info.Area);

            //Get the position after the results of the zoom centring applied.
            GetRoomGadgetAdjustment(out float gadX, out float gadY, out float gadZoom);
            float x = area.left;
            float y = area.top;
            float w = area.w;
            float h = area.h;

            Left = GUIMeasurement.NativePixels((x + gadX) * gadZoom);
            Top = GUIMeasurement.NativePixels((y + gadY) * gadZoom);
            Width = GUIMeasurement.NativePixels(w * gadZoom);
            Height = GUIMeasurement.NativePixels(h * gadZoom);

            UpdatePropertiesChains(w, h, gadZoom);

            LocalAxisAlignedBounds.x = x;
            LocalAxisAlignedBounds.y = y;
            LocalAxisAlignedBounds.w = w;
            LocalAxisAlignedBounds.h = h;

            // The parent is asked to relayout this gadget only for layout updates and only when a
            // parent exists.
            if (_layoutUpdate && parent != null)
            {
                parent.EarlyUpdateGadget(this, false, false);
            }
        }


        /// <summary>
        /// Returns 0 when the UI manager has no info for the item.
        /// </summary>
        public float GetUIItemRotation(GMRItem _item)
        {
            ImageInfo info = RoomModule?.RoomUIMan?.GetInfoForItem(_item);

            if (info == null)
            {
                return 0f;
            }

            return info.Rotation;
        }

        /// <summary>
        /// Only the zoom from the gadget adjustment is applied; the position offset plays no part
        /// in a size.
        /// </summary>
        public point GetUIItemDimensions(GMRItem _item)
        {
            GetRoomGadgetAdjustment(out float gadX, out float gadY, out float gadZoom);

            point dimensions = GetUIItemLocalDimensions(_item);

            return dimensions * (float)gadZoom;
        }


        /// <summary>
        /// Absolute values make a negative area extent report a positive size. With no info or
        /// AreaRect, the default pixel size stands in.
        /// </summary>
        public point GetUIItemLocalDimensions(GMRItem _item)
        {
            ImageInfo info = RoomModule?.RoomUIMan?.GetInfoForItem(_item);

            if (info?.AreaRect == null)
            {
                return new point(DefaultWidth, DefaultHeight);
            }

            return new point(Math.Abs(info.AreaRect.w), Math.Abs(info.AreaRect.h));
        }

        /// <summary>
        /// Returns (0,0) when the UI manager has no info for the item.
        /// </summary>
        public point GetUIItemPosition(GMRItem _item)
        {
            ImageInfo info = RoomModule?.RoomUIMan?.GetInfoForItem(_item);

            if (info == null)
            {
                return new point(0f, 0f);
            }

            return info.Position;
        }

        /// <summary>
        /// Position and rotation come from the UI manager; scale comes from whichever of the four
        /// item types the bound item is, and any other type keeps 1. Without image info the
        /// RoomItemInfo is returned just as constructed.
        /// </summary>
        public RoomItemInfo GetUIItemRoomItemInfo()
        {
            RoomItemInfo info = new RoomItemInfo();

            GMRItem instance = BoundItem as GMRItem;
            ImageInfo imgInfo = RoomModule?.RoomUIMan?.GetInfoForItem(instance);

            if (imgInfo != null)
            {
                info.X = imgInfo.Position.x;
                info.Y = imgInfo.Position.y;

                float sX = 1f;
                float sY = 1f;

                if (instance is GMRSpriteGraphic sprite)
                {
                    sX = sprite.scaleX;
                    sY = sprite.scaleY;
                }
                else if (instance is GMRInstance inst)
                {
                    sX = inst.scaleX;
                    sY = inst.scaleY;
                }
                else if (instance is GMRSequenceGraphic seq)
                {
                    sX = seq.scaleX;
                    sY = seq.scaleY;
                }
                else if (instance is GMRTextItem text)
                {
                    sX = text.scaleX;
                    sY = text.scaleY;
                }

                info.ScaleX = sX;
                info.ScaleY = sY;

                info.Rotation = imgInfo.Rotation;
            }

            return info;
        }

        /// <summary>
        /// Works out, per resource type, the origin offset from the box's top-left corner (xorig,
        /// yorig) and two edge vectors along x and y, all in scaled room units, then passes them to
        /// SetAxisAlignedBounds to rotate and box. Sprite example: 32x16 with origin (16,8) at
        /// scale (2,1) gives xorig 32, yorig 8, width (64,0), height (0,16). A negative sprite
        /// scale makes the edge vector point backwards, and CalcAABounds handles that.
        /// </summary>
        protected void UpdateAxisAlignedBounds(float _x, float _y, //position
                                               float _scaleX, float _scaleY, float _rotation, //transform
                                               ResourceBase _resource,
                                               bool _layoutUpdate)
        {
            point width = new point();
            point height = new point();
            float xorig = 0;
            float yorig = 0;

            if (_resource is GMSprite)
            {
                GMSprite spr = _resource as GMSprite;
                xorig = spr.adapter<GMSpriteAdapter>().xorigin * _scaleX;
                yorig = spr.adapter<GMSpriteAdapter>().yorigin * _scaleY;
                // Calculate local aabb and relevant origin offset from desired top left corner
                width = new point(_scaleX * spr.width, 0f);
                height = new point(0, _scaleY * spr.height);
            }
            else if (_resource is GMSequence)
            {
                // The direct cast needs BoundObject to be a GMRSequenceGraphic and throws
                // otherwise.
                GMSequence seq = _resource as GMSequence;
                // Find sub image being displayed
                rect seqArea = RoomSequenceHelper.GetSequenceArea((GMRSequenceGraphic)BoundObject);
                // The area offset follows the sign of the scale, and the edges use the absolute
                // scale. A negative scale then adds the full extent, mirroring the box about the
                // origin. Example: xorigin 10, area x -5 w 40. At scale 1, xorig is 5, so the box
                // spans x-5..x+35. At scale -1, xorig is -10+5+40 = 35, so it spans x-35..x+5.
                xorig = seq.xorigin * _scaleX + seqArea.x * Math.Sign(_scaleX);
                yorig = seq.yorigin * _scaleY + seqArea.y * Math.Sign(_scaleY);
                width = new point(Math.Abs(_scaleX) * seqArea.w, 0);
                height = new point(0, Math.Abs(_scaleY) * seqArea.h);
                if (0 > _scaleX) { xorig += width.x; }
                if (0 > _scaleY) { yorig += height.y; }
            }
            else if (_resource is GMParticleSystem)
            {
                GMParticleSystem partSys = _resource as GMParticleSystem;
                // Size is the span of the reported bounds, and the origin is measured from their
                // minimum corner. Example: min (-10,-20), max (30,20), origin (0,0), scale 1 give
                // a 40x40 box with xorig 10 and yorig 20.
                partSys.GetBounds(out float minX, out float minY, out float maxX, out float maxY, 32f);
                width = new point(Math.Abs(maxX - minX) * _scaleX, 0);
                height = new point(0, Math.Abs(maxY - minY) * _scaleY);
                xorig = (partSys.xorigin - minX) * _scaleX;
                yorig = (partSys.yorigin - minY) * _scaleY;
            }
            else
            {
                // Unknown or null resources get the default pixel size, with their origin at the
                // top-left corner.
                xorig = yorig = 0;
                width = new point(_scaleX * DefaultWidth, 0);
                height = new point(0, _scaleY * DefaultHeight);
            }

            SetAxisAlignedBounds(_x, _y, _rotation, xorig, yorig, width, height, _layoutUpdate);
        }

        /// <summary>
        /// The negated origin is the top-left corner relative to the item's position. When there is
        /// a rotation, both edges and that offset are turned by the negated angle. Example: 90
        /// degrees gives cos 0 and sin -1. Width (64,0) becomes (0,-64), height (0,16) becomes
        /// (16,0), and offset (-32,-8) becomes (-8,32). The corners then give a 16x64 box.
        /// </summary>
        protected void SetAxisAlignedBounds(float _x, float _y, //position
                                               float _rotation, //transform
                                               float xorig, float yorig,
                                               point width, point height,
                                               bool _layoutUpdate)
        {
            point gizmoOffset = new point(-xorig, -yorig);

            if (_rotation != 0f)
            {
                // Rotate width, height (shouldnt need to rotate gizmo offset as it will be at origin of that coordinate system)
                float rotRad = MathHelper.DegreesToRadians(-_rotation);
                double cos = Math.Cos(rotRad);
                double sin = Math.Sin(rotRad);
                width = new point((float)(width.x * cos), (float)(width.x * sin));
                height = new point((float)(-height.y * sin), (float)(height.y * cos));

                gizmoOffset = new point((float)(gizmoOffset.x * cos - gizmoOffset.y * sin), (float)(gizmoOffset.x * sin + gizmoOffset.y * cos));
            }

            float oldOffsetX = gizmoOffset.x;
            float oldOffsetY = gizmoOffset.y;

            // Calc position (Floor this somewhere else. We want to have no difference when applying to room editor instances)
            gizmoOffset.x = oldOffsetX + (float)Math.Floor(_x);
            gizmoOffset.y = oldOffsetY + (float)Math.Floor(_y);

            // Now update the axis aligned aabb
            // - Calc all combinations of corner points as vectors from local origin
            CalcAABounds(gizmoOffset, width, height, out point minPoint, out point maxPoint);

            GetRoomGadgetAdjustment(out float gadX, out float gadY, out float gadZoom);

            float newX = (minPoint.x + gadX) * gadZoom;
            // Each measurement is replaced only when its pixel value changes. An unset measurement
            // compares as different, so it always gets assigned.
            if (newX != Left?.value)
            {
                Left = new GUIMeasurement(newX, eGUIMeasurementMode.Pixel);
            }
            float newY = (minPoint.y + gadY) * gadZoom;
            if (newY != Top?.value)
            {
                Top = new GUIMeasurement(newY, eGUIMeasurementMode.Pixel);
            }
            float realWidth = maxPoint.x - minPoint.x;
            float realHeight = maxPoint.y - minPoint.y;

            float w = realWidth * gadZoom;
            float h = realHeight * gadZoom;

            if (w != Width?.value)
            {
                Width = new GUIMeasurement(w, eGUIMeasurementMode.Pixel);
            }

            if (h != Height?.value)
            {
                Height = new GUIMeasurement(h, eGUIMeasurementMode.Pixel);
            }

            // Receives the unzoomed size together with the zoom.
            UpdatePropertiesChains(realWidth, realHeight, gadZoom);

            // Update origin too
            gizmoOffset.x = oldOffsetX + _x;
            gizmoOffset.y = oldOffsetY + _y;
            // Recalc the bounds so its still correct after the update - same algorithm as used in game code
            CalcAABounds(gizmoOffset, width, height, out minPoint, out maxPoint);
            realWidth = maxPoint.x - minPoint.x;
            realHeight = maxPoint.y - minPoint.y;

            LocalAxisAlignedBounds.x = minPoint.x;
            LocalAxisAlignedBounds.y = minPoint.y;
            LocalAxisAlignedBounds.w = realWidth;
            LocalAxisAlignedBounds.h = realHeight;

            if (_layoutUpdate && parent != null)
            {
                parent.EarlyUpdateGadget(this, false, false);
            }
        }

        /// <summary>
        /// Takes the four corners of the parallelogram spanned from position by the two edges and
        /// keeps the per-axis minimum and maximum. This holds for rotated and negative edges alike.
        /// float.MinValue is the most negative float, so the first corner always replaces both
        /// seeds.
        /// </summary>
        private void CalcAABounds(point position, point width, point height, out point min, out point max)
        {
            point[] candidates = new point[] {  position,
                                                position + width,
                                                position + width + height,
                                                position + height };

            min = new point(float.MaxValue, float.MaxValue);
            max = new point(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; ++i)
            {
                min.x = Math.Min(candidates[i].x, min.x);
                min.y = Math.Min(candidates[i].y, min.y);

                max.x = System.Math.Max(candidates[i].x, max.x);
                max.y = System.Math.Max(candidates[i].y, max.y);
            }
        }

        /// <summary>
        /// Local size times zoom; the gadget position offset is not used.
        /// </summary>
        protected point GetDimensions(float _scaleX, float _scaleY, GMSprite _sprite)
        {
            // Apply zoom scale factor
            GetRoomGadgetAdjustment(out float x, out float y, out float gadZoom);

            point result = GetLocalDimensions(_scaleX, _scaleY, _sprite);

            result.x *= gadZoom;
            result.y *= gadZoom;

            return result;
        }

        /// <summary>
        /// Absolute values make flipped items report positive sizes. A null sprite falls back to
        /// the default pixel size, which is still scaled.
        /// </summary>
        protected point GetLocalDimensions(float _scaleX, float _scaleY, GMSprite _sprite)
        {
            float width = DefaultWidth;
            float height = DefaultHeight;
            if (_sprite != null)
            {
                width = _sprite.width;
                height = _sprite.height;
            }
            return new point((float)Math.Abs(_scaleX * width),
                             (float)Math.Abs(_scaleY * height));
        }

        protected point GetDimensions(float _scaleX, float _scaleY, GMSequence _sequence)
        {
            // Apply zoom scale factor
            GetRoomGadgetAdjustment(out float x, out float y, out float gadZoom);

            point result = GetLocalDimensions(_scaleX, _scaleY, _sequence);

            result.x *= gadZoom;
            result.y *= gadZoom;

            return result;
        }

        /// <summary>
        /// A non-null sequence is sized by its displayed area, which needs the same
        /// GMRSequenceGraphic binding as the cast above.
        /// </summary>
        protected point GetLocalDimensions(float _scaleX, float _scaleY, GMSequence _sequence)
        {
            float width = DefaultWidth;
            float height = DefaultHeight;
            if (_sequence != null)
            {
                // Find sub image being displayed
                rect seqArea = RoomSequenceHelper.GetSequenceArea((GMRSequenceGraphic)BoundObject);
                width = (float)seqArea.w;
                height = (float)seqArea.h;
            }

            return new point((float)Math.Abs(width * _scaleX),
                                        (float)Math.Abs(height * _scaleY));
        }

        protected point GetDimensions(float _scaleX, float _scaleY, GMParticleSystem _partSystem)
        {
            // Apply zoom scale factor
            GetRoomGadgetAdjustment(out float x, out float y, out float gadZoom);

            point result = GetLocalDimensions(_scaleX, _scaleY, _partSystem);

            result.x *= gadZoom;
            result.y *= gadZoom;

            return result;
        }
        /// <summary>
        /// Uses the same bounds call and span as UpdateAxisAlignedBounds, so both size the system
        /// alike.
        /// </summary>
        protected point GetLocalDimensions(float _scaleX, float _scaleY, GMParticleSystem _partSystem)
        {
            float width = DefaultWidth;
            float height = DefaultHeight;
            if (_partSystem != null)
            {
                _partSystem.GetBounds(out float minX, out float minY, out float maxX, out float maxY, 32f);
                width = Math.Abs(maxX - minX);
                height = Math.Abs(maxY - minY);
            }
            return new point((float)Math.Abs(_scaleX * width),
                             (float)Math.Abs(_scaleY * height));
        }
    }

    // Class for instance boundaries
    class RoomEditor_SelectedInstance : RoomEditor_SelectedItem
    {
        /// <summary>
        /// Null when the bound object is not a GMRInstance.
        /// </summary>
        public GMRInstance BoundInstance { get { return BoundObject as GMRInstance; } }

        /// <summary>
        /// Expects a bound instance; reading its members through null throws.
        /// </summary>
        public override RoomItemInfo GetRoomItemInfo()
        {
            GMRInstance bound = BoundInstance;
            return new RoomItemInfo() {
                Rotation = bound.rotation,
                ScaleX = bound.scaleX,
                ScaleY = bound.scaleY,
                X = bound.x,
                Y = bound.y,
            };
        }

        /// <summary>
        /// The content colour is reassigned only when CanEdit changes which colour applies.
        /// </summary>
        protected override void UpdateProperties_Internal(bool _layoutUpdate)
        {
            GMRInstance bound = BoundInstance;
            if(bound != null)
            {
                Colour newContColor = bound.CanEdit() ? EditableColour : FrozenColour;
                if (newContColor != ContentColour)
                    ContentColour = newContColor;

                UpdateInstanceAxisAlignedBounds(bound, _layoutUpdate);                
            }
        }

        /// <summary>
        /// A null SpriteResource falls through to the default-size branch of
        /// UpdateAxisAlignedBounds.
        /// </summary>
        private void UpdateInstanceAxisAlignedBounds(GMRInstance _item, bool _layoutUpdate)
        {
            // Resize appropriately
            GMSprite sprite = _item.SpriteResource;
            UpdateAxisAlignedBounds(_item.x, _item.y, _item.scaleX, _item.scaleY, _item.rotation, sprite, _layoutUpdate);
        }

        /// <summary>
        /// UI-layout instances take their rotation from the UI manager rather than from the
        /// instance.
        /// </summary>
        public override float GetRotation()
        {
            GMRInstance instance = BoundInstance;
            if (instance?.flexProperties != null)
            {
                return GetUIItemRotation(instance);
            }

            if (instance == null) { return 0f; }
            return instance.rotation;
        }

        public override point GetDimensions()
        {
            GMRInstance instance = BoundInstance;
            if (instance != null)
            {
                if(instance.flexProperties != null)
                {
                    return GetUIItemDimensions(instance);
                }

                GMSprite sprite = instance.SpriteResource;
                return GetDimensions(instance.scaleX, instance.scaleY, sprite);
            }
            return new point();
        }

        public override point GetLocalDimensions()
        {
            GMRInstance instance = BoundInstance;
            if (instance != null)
            {
                if (instance.flexProperties != null)
                {
                    return GetUIItemLocalDimensions(instance);
                }

                GMSprite sprite = instance.SpriteResource;
                return GetLocalDimensions(instance.scaleX, instance.scaleY, sprite);
            }
            return new point();
        }

        /// <summary>
        /// Unit scale, and no flexProperties check, so UI-layout instances also use the sprite size
        /// here.
        /// </summary>
        public override point GetOriginalDimensions()
        {
            GMRInstance instance = BoundInstance;
            if (instance != null)
            {
                GMSprite sprite = instance.SpriteResource;
                return GetLocalDimensions(1f, 1f, sprite);
            }
            return new point();
        }

        /// <summary>
        /// The origin is the sprite sequence origin, unscaled and unzoomed. Without an instance or
        /// sprite it is (0,0).
        /// </summary>
        public override point GetLocalOrigin()
        {
            GMRInstance instance = BoundInstance;
            if (instance != null)
            {
                GMSprite sprite = instance.SpriteResource;
                if (sprite != null)
                {
                    return new point(sprite.sequence.xorigin, sprite.sequence.yorigin);
                }
            }
            return new point();
        }
    }

    // Class for graphic boundaries
    class RoomEditor_SelectedGraphic : RoomEditor_SelectedItem
    {
        public GMRGraphic BoundGraphic { get { return BoundObject as GMRGraphic; } }

        /// <summary>
        /// Plain graphics carry no rotation and no scale, so the scale is fixed at 1 and Rotation
        /// is left unset.
        /// </summary>
        public override RoomItemInfo GetRoomItemInfo()
        {
            GMRGraphic bound = BoundGraphic;
            return new RoomItemInfo()
            {
                ScaleX = 1f,
                ScaleY = 1f,
                X = bound.x,
                Y = bound.y,
            };
        }

        /// <summary>
        /// Position and size map straight to the screen with no origin, rotation or flooring.
        /// Example: x 4, y 6, size 20x10, offset (1,1), zoom 2 gives (10,14,40,20). Its relayout
        /// call passes true as the last argument, where the other paths pass false.
        /// </summary>
        protected override void UpdateProperties_Internal(bool _layoutUpdate)
        {
            GMRGraphic bound = BoundGraphic as GMRGraphic;

            if(bound != null)
            {
                GetRoomGadgetAdjustment(out float x, out float y, out float gadZoom);

                // Resize appropriately
                Left = new GUIMeasurement((float)(bound.x + x) * gadZoom, eGUIMeasurementMode.Pixel);
                Top = new GUIMeasurement((float)(bound.y + y) * gadZoom, eGUIMeasurementMode.Pixel);
                Width = new GUIMeasurement((float)bound.w * gadZoom, eGUIMeasurementMode.Pixel);
                Height = new GUIMeasurement((float)bound.h * gadZoom, eGUIMeasurementMode.Pixel);

                ContentColour = bound.CanEdit() ? EditableColour : FrozenColour;

                UpdatePropertiesChains(bound.w, bound.h, gadZoom);

                LocalAxisAlignedBounds.x = bound.x;
                LocalAxisAlignedBounds.y = bound.y;
                LocalAxisAlignedBounds.w = (float)bound.w;
                LocalAxisAlignedBounds.h = (float)bound.h;

                if (_layoutUpdate && parent != null)
                {
                    parent.EarlyUpdateGadget(this, false, true);
                }
            }
        }

        /// <summary>
        /// Plain graphics are never drawn rotated.
        /// </summary>
        public override float GetRotation()
        {
            return 0f;
        }

        public override point GetDimensions()
        {
            GMRGraphic bound = BoundGraphic;
            if (bound != null)
            {
                // Apply zoom scale factor
                GetRoomGadgetAdjustment(out float x, out float y, out float gadZoom);

                return new point(bound.w * gadZoom, bound.h * gadZoom);
            }
            return new point();
        }

        public override point GetLocalDimensions()
        {
            GMRGraphic bound = BoundGraphic;
            if (bound == null)
            {
                return new point();
            }

            return new point(bound.w, bound.h);
        }

        /// <summary>
        /// With no scale applied, the original size equals the local size.
        /// </summary>
        public override point GetOriginalDimensions()
        {
            return GetLocalDimensions();
        }

        public override point GetLocalOrigin()
        {
            return new point(0f, 0f);
        }
    }

    // Class for sprite graphic boundaries
    class RoomEditor_SelectedSpriteGraphic : RoomEditor_SelectedItem
    {
        /// <summary>
        /// Null when the bound object is not a GMRSpriteGraphic.
        /// </summary>
        public GMRSpriteGraphic BoundGraphic { get { return BoundObject as GMRSpriteGraphic; } }

        /// <summary>
        /// Expects a bound sprite graphic; reading its members through null throws.
        /// </summary>
        public override RoomItemInfo GetRoomItemInfo()
        {
            GMRSpriteGraphic bound = BoundGraphic;
            return new RoomItemInfo()
            {
                Rotation = bound.rotation,
                ScaleX = bound.scaleX,
                ScaleY = bound.scaleY,
                X = bound.x,
                Y = bound.y,
            };
        }

        protected override void UpdateProperties_Internal(bool _layoutUpdate)
        {
            GMRSpriteGraphic bound = BoundGraphic as GMRSpriteGraphic;
            if (bound != null)
            {
                // Resize appropriately
                ContentColour = bound.CanEdit() ? EditableColour : FrozenColour;

                UpdateGraphicAxisAlignedBounds(bound, _layoutUpdate);
            }
        }

        /// <summary>
        /// spriteId holds the GMSprite itself, so this takes the sprite branch, or the default-size
        /// branch when it is null.
        /// </summary>
        private void UpdateGraphicAxisAlignedBounds(GMRSpriteGraphic _item, bool _layoutUpdate)
        {
            // Resize appropriately
            UpdateAxisAlignedBounds(_item.x, _item.y, _item.scaleX, _item.scaleY, _item.rotation, _item.spriteId, _layoutUpdate);
        }

        /// <summary>
        /// UI-layout sprite graphics take their rotation from the UI manager.
        /// </summary>
        public override float GetRotation()
        {
            GMRSpriteGraphic bound = BoundGraphic;

            if (bound?.flexProperties != null)
            {
                return GetUIItemRotation(bound);
            }
            if (bound == null) { return 0f; }

            return bound.rotation;
        }

        public override point GetDimensions()
        {
            GMRSpriteGraphic bound = BoundGraphic;

            if (bound != null)
            {
                if (bound.flexProperties != null)
                {
                    return GetUIItemDimensions(bound);
                }

                return GetDimensions(bound.scaleX, bound.scaleY, bound.spriteId);
            }
            return new point();
        }

        public override point GetLocalDimensions()
        {
            GMRSpriteGraphic bound = BoundGraphic;
            if (bound != null)
            {
                if (bound.flexProperties != null)
                {
                    return GetUIItemLocalDimensions(bound);
                }

                return GetLocalDimensions(bound.scaleX, bound.scaleY, bound.spriteId);
            }
            return new point();
        }

        /// <summary>
        /// Unit scale gives the sprite's unscaled size, or the default pixel size without a sprite.
        /// </summary>
        public override point GetOriginalDimensions()
        {
            GMRSpriteGraphic bound = BoundGraphic;
            if (bound != null)
            {
                return GetLocalDimensions(1f, 1f, bound.spriteId);
            }
            return new point();
        }

        /// <summary>
        /// Returns the sprite sequence origin, unscaled, or (0,0) without a graphic or sprite.
        /// </summary>
        public override point GetLocalOrigin()
        {
            GMRSpriteGraphic bound = BoundGraphic;
            if (bound != null)
            {
                GMSprite sprite = bound.spriteId;
                if (sprite != null)
                {
                    return new point(sprite.sequence.xorigin, sprite.sequence.yorigin);
                }
            }
            return new point();
        }
    }
}
