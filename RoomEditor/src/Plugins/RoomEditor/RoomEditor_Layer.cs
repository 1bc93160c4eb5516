/*
 * Represents one room layer in the editor view: it binds to a GMRLayer, builds the content gadgets
 * that draw the layer, and destroys itself when the layer is deleted. The constructor registers it
 * in the parent room's RoomLayerGadgets, and Destroy unregisters it. Hit tests, area selection and
 * bounds queries go to the contents that implement IRoomLayerContents. Layer effects are driven
 * from the contents' pre- and post-render hooks, which pass the room a texture taken from the
 * effect's sampler property and kept in step with layer changes.
 */
using System;
using SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using System.Linq;
using System.Collections.Generic;

namespace SolbeTec.Plugins.RoomEditor
{
    class RoomEditor_Layer : GUI.GUIBase
    {
        /// <summary>
        /// Content gadgets in the order they were added; the type-specific gadget from
        /// BindModelObject comes last.
        /// </summary>
        private List<GUIBase> m_layerContents = new List<GUIBase>( );
        public List<GUIBase> LayerContents => m_layerContents;

        public GMRLayer BoundLayer
        {
            get { return BoundObject as GMRLayer; }
            // Unsubscribes from the old layer before subscribing to the new one, and returns early
            // for the same layer so this setter does not subscribe it twice. Setting null, as
            // UnbindModelObject does, only unsubscribes.
            protected set {
                if (value == BoundObject)
                    return;

                if (BoundObject != null)
                {
                    (BoundObject as GMRLayer).StopWatchingForChange( Layer_OnChanged );
                    (BoundObject as GMRLayer).OnDeleted -= Layer_OnDeleted;
                }

                BoundObject = value;

                if (BoundObject != null)
                {
                    (BoundObject as GMRLayer).StartWatchingForChange( Layer_OnChanged );
                    (BoundObject as GMRLayer).OnDeleted += Layer_OnDeleted;
                }
            }
        }

        public RoomEditor_Layer( RoomEditor_Room _roomEditArea, RoomEditor_Tools _tools ) : base( "room_layer" )
        {
            m_parentRoom = _roomEditArea;
            m_tools = _tools;
            // The layer gadget takes no mouse input, and AddLayerGadget switches mouse handling
            // off for its contents too.
            HandleMouseEvents = false;
            m_parentRoom.RoomLayerGadgets.Add( this );
        }

        public override void BindModelObject( IChangeable _obj )
        {
            if ( _obj is GMRLayer layer )
            {
                // The layer is bound before any contents are added, because AddLayerGadget binds
                // each content gadget to BoundLayer.
                BoundLayer = layer;
                UpdateProperties( );

                // Tool-supplied gadgets come first, each with its own clipping choice. The
                // type-specific content goes last and unclipped, so GetEditableLayerContents
                // returns it.
                var layerContents = m_tools.GetLayerGadgets( layer );
                foreach (var layerGadget in layerContents)
                    AddLayerGadget( layerGadget.Key, layerGadget.Value );

                if (layer is GMRInstanceLayer)
                    AddLayerGadget( new RoomEditor_Instances( ParentRoom ), false );
                else if (layer is GMRBackgroundLayer)
                    AddLayerGadget( new RoomEditor_BackgroundImage( ), false );
                else if (layer is GMRAssetLayer)
                    AddLayerGadget( new RoomEditor_Graphics( ParentRoom ), false );

                UpdateEffectTexture( );
            }

            // These flags are set even when the object is not a GMRLayer.
            RequireRender = true;
            m_parentRoom.CheckEffectLayers = true;
        }

        public override void UnbindModelObject( )
        {
            BoundLayer = null;
            base.UnbindModelObject( );
        }

        public GUIBase GetEditableLayerContents( )
        {
            // Returns the most recently added content, which after binding is the type-specific
            // gadget; returns null when nothing was added.
            return m_layerContents.Count <= 0 ? null : m_layerContents[ m_layerContents.Count - 1 ];
        }

        public ResourceBase FindMouseOverItem( float _mouseX, float _mouseY, bool _clearPrevious )
        {
            // Searches from the last added backwards, so the type-specific content is hit-tested
            // before the tool gadgets and the first non-null hit wins.
            foreach (var item in m_layerContents.OfType<IRoomLayerContents>().Reverse())
            {
                var found = item.FindMouseOverItem(_mouseX, _mouseY, _clearPrevious);

                if (found != null)
                    return found;
            }

            return null;
        }

        public List<ResourceBase> SelectItemsInArea( rect _area )
        {
            var results = new List<ResourceBase>( );

            // Unlike hit testing, every content adds to the selection; a content that returns null
            // adds nothing.
            foreach (var item in m_layerContents.OfType<IRoomLayerContents>())
            {
                var found = item.SelectItemsInArea(_area);

                if (found != null)
                    results.AddRange( found );
            }

            return results;
        }

        public List<rect> GetItemAABounds( List<GMRItem> _exclusions )
        {
            var bounds = new List<rect>( );

            foreach (var item in m_layerContents.OfType<IRoomLayerContents>( ))
            {
                var found = item.GetItemAABounds( _exclusions );

                if (found != null)
                    bounds.AddRange( found );
            }

            return bounds;
        }

        void Layer_OnChanged( object _sender, string _property )
        {
            // Only the bound layer's own changes update the disabled state, but every notification
            // goes on to LayerChanged_Event, including those whose sender is an effect property.
            if (_sender == BoundLayer)
                UpdateProperties( );

            LayerChanged_Event( _sender, _property );
        }

        void Layer_OnDeleted( object _sender )
        {
            if (_sender == BoundLayer)
                ( this ).Destroy( );
        }

        protected void UpdateProperties( )
        {
            GMRLayer layer = BoundLayer;
            if (layer != null) {
                // A hidden layer is shown disabled.
                RequestDisabled = !layer.visible;
            }
        }

        protected void AddLayerGadget( GUIBase _gadget, bool _clip )
        {
            if (_clip)
                AddChildGadget( _gadget );
            else
                AddGadget( _gadget );

            _gadget.BindModelObject( BoundLayer );
            _gadget.HandleMouseEvents = false;
            m_layerContents.Add( _gadget );
            
            // Each content gadget drives the layer's effect rendering from its own render hooks,
            // and offers a new-layer dialog when a drop on it is rejected.
            _gadget.OnPreRender.DoEveryTime( RLayer_PreRender );
            _gadget.OnPostRender.DoEveryTime( RLayer_PostRender );
            _gadget.OnInvalidGadgetDropped.DoEveryTime( RoomLayer_OnInvalidGadgetDropped );
        }

        protected void RoomLayer_OnInvalidGadgetDropped( List<GUIBase> _draggedGadgets, float _mouseX, float _mouseY )
        {
            // Opens the dialog only when some dragged gadget carries a resource in its Tag.
            if (_draggedGadgets.Any( _gadget => _gadget.Tag is ResourceBase ))
                ParentRoom.OwnerModule.ActionConfirmDialog = RoomEditorModule.CreateConfirmNewLayerDialog( _draggedGadgets, ParentRoom, _mouseX, _mouseY );
        }

        private RoomEditor_Tools m_tools;
        
        private RoomEditor_Room m_parentRoom;
        internal RoomEditor_Room ParentRoom => m_parentRoom;

        public override void Destroy( )
        {
            // The effect texture is released and the room is told to recheck effect layers before
            // this gadget leaves the room's layer list.
            SetEffectTexture( null );
            m_parentRoom.CheckEffectLayers = true;
            m_parentRoom.RoomLayerGadgets.Remove( this );
            base.Destroy( );
        }

        /// <summary>
        /// While set, the effect texture holds a reference count on its image. m_effectTexLoaded is
        /// raised when an asynchronous load finishes and is cleared after the next effect render
        /// passes it to the room.
        /// </summary>
        private TextureRef m_effectTex = null;
        private string m_effectTexPath = null;
        private bool m_effectTexLoaded = false;

        private void LayerChanged_Event( object _sender, string _prop )
        {
            if (_sender is GMEffectProp prop)
            {
                // A sampler value names a sprite, so changing it reloads the texture.
                if ( prop.type == eEffectPropType.Sampler && _prop == "value" )
                    UpdateEffectTexture( );
            }
            else if (_sender is GMRLayer layer)
            {
                // A change to the effect type or property list can change the texture and needs a
                // re-render. Visibility and enable changes need only the re-render and an effect
                // recheck.
                if (_prop == "effectType" || _prop == "properties")
                {
                    UpdateEffectTexture( );
                    m_parentRoom.RequireRender = true;
                    m_parentRoom.CheckEffectLayers = true;
                }
                else if (_prop == "visible" || _prop == "effectEnabled")
                {
                    m_parentRoom.RequireRender = true;
                    m_parentRoom.CheckEffectLayers = true;
                }
            }
        }

        private void UpdateEffectTexture()
        {
            string type = BoundLayer.effectType;
            // Only the first sampler property is used, and its value is a sprite name. A found
            // sprite gives its first frame's composite path, or no path when it has no frames. An
            // empty or unknown name falls back to the effect type's default texture. With no
            // sampler the path stays null and any current texture is released.
            var texProp = BoundLayer.properties.FirstOrDefault( _prop => _prop.type == eEffectPropType.Sampler );

            string path = null;

            if (texProp != null)
            {
                string spriteName = texProp.value;

                GMSprite sprite = null;

                if (!string.IsNullOrEmpty( spriteName ))
                    sprite = ProjectInfo.Current.FindResourceByName( spriteName, null ) as GMSprite;

                if (sprite != null)
                {
                    if (sprite.frames.Any( ))
                        path = sprite.frames[ 0 ].GetFullCompositePath( );
                }
                else
                {
                    path = RoomEffectsManager.GetDefaultEffectTex( type );
                }
            }

            SetEffectTexture( path );
        }

        private void SetEffectTexture(string _path)
        {
            // Empty is treated as null so that both mean no texture; an unchanged path does
            // nothing, which keeps the reference counts balanced.
            if (string.IsNullOrEmpty( _path ))
                _path = null;

            if (_path != m_effectTexPath)
            {
                // The old texture's reference is dropped and the texture disposed before the new
                // one is loaded.
                if (m_effectTex != null)
                {
                    m_effectTex.GetActualTexture( ).ImageRef.DecRefCount( );
                    m_effectTex.Dispose( );
                    m_effectTex = null;
                }

                m_effectTexPath = _path;

                if (_path != null)
                {
                    m_effectTex = TextureManager.Load( _path );
                    m_effectTex.GetActualTexture( ).ImageRef.IncRefCount( );

                    // If the texture is still loading, completion marks it loaded and sets the
                    // room's m_forceRender to 2; a texture that is already loaded does not raise
                    // the flag.
                    if (!m_effectTex.IsLoaded)
                        m_effectTex.OnLoad.DoOnce( loadedImage => {
                            m_effectTexLoaded = true;

                            if (m_parentRoom != null)
                                m_parentRoom.m_forceRender = 2;
                        }
                        );
                }
            }
        }

        private void RLayer_PreRender( TimeSpan _delta, rect _contentRect )
        {
            // Does nothing for layers without an enabled effect type.
            if (BoundLayer == null || string.IsNullOrEmpty( BoundLayer.effectType ) || !BoundLayer.effectEnabled)
                return;

            // Effect layers apply their whole effect here; other layers call the room's
            // Layer_EffectPreRender here and Layer_EffectPostRender from the post-render hook.
            if (BoundLayer is GMREffectLayer)
                EffectLayer_Render( );
            else
                ParentRoom?.Layer_EffectPreRender( BoundLayer, m_effectTex );
        }

        private void RLayer_PostRender( TimeSpan _delta, rect _contentRect )
        {
            if (BoundLayer == null || string.IsNullOrEmpty( BoundLayer.effectType ) || !BoundLayer.effectEnabled)
                return;

            if (!(BoundLayer is GMREffectLayer))
            {
                ParentRoom?.Layer_EffectPostRender( BoundLayer, m_effectTex, m_effectTexLoaded );
                m_effectTexLoaded = false;
            }
        }

        private void EffectLayer_Render( )
        {
            var effect = BoundLayer as GMREffectLayer;
            if (effect == null)
                return;
            
            if (string.IsNullOrEmpty(effect.effectType))
                return;

            if (m_parentRoom != null)
            {
                m_parentRoom.ApplyEffectLayer( effect, m_effectTex, m_effectTexLoaded );
                m_effectTexLoaded = false;
            }
        }
    }
}
