/*
 * Overlay gadgets laid over a room editor, sized and placed from the parent room's clip scale and
 * offset. The layout is recomputed when the PanArea parent zooms or scrolls, and once after its
 * next layout update. Floating workspace areas inside the overlay are rescaled when the scale
 * changes, with m_prevScale holding the scale they were last converted to. The bound subclass
 * watches one model object, refreshes when it changes and destroys itself when that resource is
 * deleted.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public class RoomEditor_OverlayGadget : GUIBase
    {
        /// <summary>
        /// Null when the parent is not a room; GetRoomGadgetAdjustment then returns scale 1 and
        /// offset 0.
        /// </summary>
        protected RoomEditor_Room ParentRoom { get { return parent as RoomEditor_Room; } }

        /// <summary>
        /// Starts at 1, so an update at scale 1 leaves the chains alone until the scale actually
        /// changes.
        /// </summary>
        protected float m_prevScale = 1.0f;

        public RoomEditor_OverlayGadget(string _type) : base(_type)
        {
            OnSetParent += OverlayGadget_OnSetParent;
        }

        private void OverlayGadget_OnZoom(float _zoom)
        {
            UpdateProperties(false);
        }

        private void OverlayGadget_OnScroll(eGUIDirection _direction, float _value)
        {
            UpdateProperties(false);
        }

        private void OverlayGadget_OnSetParent(GUIBase _newparent)
        {
            // Reads parent as the previous parent, so the zoom and scroll handlers are detached
            // from it before being attached to the new PanArea.
            var oldparent = parent as PanArea;

            var newParent = _newparent as PanArea;

            if (oldparent != null)
            {
                oldparent.OnZoom -= OverlayGadget_OnZoom;
                oldparent.OnScroll -= OverlayGadget_OnScroll;
            }

            if (newParent != null)
            {
                newParent.OnZoom += OverlayGadget_OnZoom;
                newParent.OnScroll += OverlayGadget_OnScroll;
                // One-shot handler: it removes itself on the first layout update and then runs a
                // full update with _layoutUpdate set.
                newParent.OnLayoutUpdate += (_updated, content, clip) =>
                {
                    newParent.OnLayoutUpdate.RemoveThis();
                    UpdateProperties(true);
                };
            }
        }

        protected void GetRoomGadgetAdjustment(out float _offsetX, out float _offsetY, out float _scale)
        {
            var room = ParentRoom;

            _scale = 1.0f;
            _offsetX = 0.0f;
            _offsetY = 0.0f;

            if (room != null)
            {
                // Offset is the room's render origin minus its clip offset, for example render x
                // 100 and clip offset 40 give 60.
                rect roomRect = room.InternalContainer.RenderRect;

                _scale = room.Layout.ClipScale;

                _offsetX = roomRect.x - room.Layout.ClipOffsetX;
                _offsetY = roomRect.y - room.Layout.ClipOffsetY;
            }
        }

        public virtual void UpdateProperties(bool _layoutUpdate)
        {
            float scale, offsetX, offsetY;

            GetRoomGadgetAdjustment(out offsetX, out offsetY, out scale);

            // Scale *AFTER* the offset
            Left = new GUIAlignmentInput(offsetX * scale, eGUIAlignmentMode.Pixels);
            Top = new GUIAlignmentInput(offsetY * scale, eGUIAlignmentMode.Pixels);
            // Width and height equal the scale, one room unit in size; for offset 60 and scale 2
            // the overlay sits at 120 and is 2 by 2, and the chains are likewise given a 1 by 1
            // base.
            Width = new GUIAlignmentInput(scale, eGUIAlignmentMode.Pixels);
            Height = new GUIAlignmentInput(scale, eGUIAlignmentMode.Pixels);

            UpdatePropertiesChains(1, 1, scale);
        }

        protected void UpdatePropertiesChains(float _w, float _h, float _scale)
        {
            // Chains are only converted when the scale differs from the one they were last
            // converted to.
            if (m_prevScale != _scale)
            {
                var chains = new List<GUIBase>();

                FindGadgets(typeof(FloatingWorkspaceArea), chains, false, false, true);

                foreach (FloatingWorkspaceArea chainArea in chains)
                {
                    UpdatePropertiesChain(chainArea, _w, _h, _scale, m_prevScale);
                }

                // Stored only after every chain has been converted, so each conversion uses the
                // same previous scale.
                m_prevScale = _scale;
            }
        }

        protected static void UpdatePropertiesChain(FloatingWorkspaceArea _chainArea, float _w, float _h, float _newscale, float _prevScale)
        {
            // Ratio between the new and old scale, for example old 1 and new 2 gives 2.
            float scaleConversion = _newscale / _prevScale;

            // Back-convert from %
            if (_chainArea.Left.mode == eGUIAlignmentMode.Percentage)
                _chainArea.Left = new GUIAlignmentInput((GUILayout.ConvertPercentageToPixel(_chainArea.Left.value, _w * _prevScale)), eGUIAlignmentMode.Pixels);

            if (_chainArea.MarginLeft.mode == eGUIAlignmentMode.Percentage)
                _chainArea.MarginLeft = new GUIAlignmentInput((GUILayout.ConvertPercentageToPixel(_chainArea.MarginLeft.value, _w * _prevScale)), eGUIAlignmentMode.Pixels);

            if (_chainArea.Top.mode == eGUIAlignmentMode.Percentage)
                _chainArea.Top = new GUIAlignmentInput((GUILayout.ConvertPercentageToPixel(_chainArea.Top.value, _h * _prevScale)), eGUIAlignmentMode.Pixels);

            // The chain's clip scale is capped at 1: a room scale of 0.5 gives 0.5, while a scale
            // of 2 gives 1.
            float clipScale = System.Math.Min(_newscale, 1);
            // Taken against the current clip scale before it is overwritten on the next line.
            float clipScaleConversion = clipScale / _chainArea.Layout.ClipScale;

            _chainArea.Layout.ClipScale = clipScale;

            float windowOffsetX = 0;
            float windowOffsetY = 0;

            // The root window's position relative to the area's content becomes the offset about
            // which the chain's left and top are rescaled.
            var window = _chainArea.Chain.GetChainRoot(0) as Window;

            if (window != null)
            {
                var screen = window.AbsoluteContentRect.position;
                _chainArea.Layout.ConvertScreenPositionToRelative(screen.x, screen.y, out windowOffsetX, out windowOffsetY);

                windowOffsetX -= _chainArea.RelativeContentRect.left;
                windowOffsetY -= _chainArea.RelativeContentRect.top;
            }

            // We'll need to adjust the inputs of this chain's layout, so that they get the right relative position and scale
            AdjustChainAlignmentInput(_chainArea.Left, windowOffsetX, scaleConversion, clipScaleConversion);
            AdjustChainAlignmentInput(_chainArea.Top, windowOffsetY, scaleConversion, clipScaleConversion);
            AdjustChainAlignmentInput(_chainArea.MarginLeft, 0, scaleConversion, clipScaleConversion);
        }

        protected static void AdjustChainAlignmentInput(GUIAlignmentInput _input, float _windowOffset, float _scaleConversion, float _clipScaleConversion)
        {
            if (_input != null)
            {
                // Transform the input value to the new scale, considering the window offset
                _input.value = (_input.value + _windowOffset) * _scaleConversion - (_windowOffset * _clipScaleConversion);
            }
        }

        /// <summary>
        /// Adds a chain and, if the overlay's parent already has a clip scale other than 1,
        /// converts it from scale 1 to that scale straight away.
        /// </summary>
        public void AddPropertiesChain(FloatingWorkspaceArea _chain)
        {
            AddGadget(_chain);

            // Potential custom scaling of the chain if the parent was scaled
            float prevScale = (parent != null ? parent.Layout.ClipScale : 1.0f);

            if (prevScale != 1.0f)
                UpdatePropertiesChain(_chain, 1, 1, prevScale, 1.0f);
        }
    }

    public class RoomEditor_BoundOverlayGadget : RoomEditor_OverlayGadget
    {
        /// <summary>
        /// Hides the base BoundItem; the setter moves the change watch and the OnDeleted handler
        /// from the old object to the new one, and does nothing when the value is unchanged.
        /// </summary>
        new public IChangeable BoundItem
        {
            get
            {
                return base.BoundObject;
            }
            protected set
            {
                if (value != base.BoundObject)
                {
                    if (base.BoundObject != null)
                    {
                        base.BoundObject.StopWatchingForChange(RoomEditorFrame_OnChanged);

                        var res = base.BoundObject as ResourceBase;
                        if (res != null)
                            res.OnDeleted -= RoomEditorFrame_OnDeleted;
                    }

                    base.BoundObject = value;

                    if (base.BoundObject != null)
                    {
                        base.BoundObject.StartWatchingForChange(RoomEditorFrame_OnChanged);

                        var res = base.BoundObject as ResourceBase;
                        if (res != null)
                            res.OnDeleted += RoomEditorFrame_OnDeleted;
                    }
                }
            }
        }

        public RoomEditor_BoundOverlayGadget(string _type) : base(_type)
        {
            OnRender += BoundOverlayGadget_Render;
        }

        protected void BoundOverlayGadget_Render(System.TimeSpan _delta, rect _content)
        {
            // Content is rendered into MarginRenderRect rather than the rectangle passed to the
            // handler.
            RenderContent(_delta, MarginRenderRect);
        }

        public override void BindModelObject(IChangeable _obj)
        {
            BoundItem = _obj;
            // Layout is refreshed at once for the newly bound object.
            UpdateProperties(false);
        }

        public override void UnbindModelObject()
        {
            // Clearing BoundItem first detaches the handlers while the old object is still known.
            BoundItem = null;
            base.UnbindModelObject();
        }

        private void RoomEditorFrame_OnChanged(object _sender, string _property)
        {
            if (_sender == BoundItem)
                UpdateProperties(false);
        }

        private void RoomEditorFrame_OnDeleted(object _sender)
        {
            // Deleting the bound resource removes the overlay.
            if (_sender == BoundItem)
                Destroy();
        }
    }
}
