/*
 * Keeps one effect layer's texture in step with that layer and hands the layer, the texture and a
 * one-shot "just loaded" flag to the parent room on each render. BindModelObject stores the layer,
 * resolves its texture and subscribes to its changes. LayerChanged_Event re-resolves the texture
 * and flags the room to re-render and recheck its effect layers. Destroy unsubscribes and releases
 * the texture. SetEffectTexture owns the texture's reference count: it increments after loading a
 * texture and decrements before disposing it.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.Resources;
using System.Linq;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor 
{
    class RoomEditor_EffectLayerGadget : GUIBase
    {
        private RoomEditor_Room m_parentRoom;

        GMREffectLayer m_boundLayer;
        TextureRef m_effectTex;
        string m_effectTexPath;
        /// <summary>
        /// Set by the texture's load callback and cleared after the next render hands it to the
        /// room, so ApplyEffectLayer sees true exactly once per completed load.
        /// </summary>
        bool m_effectTexLoaded;

        public RoomEditor_EffectLayerGadget(RoomEditor_Room _parentRoom)
        {
            m_parentRoom = _parentRoom;
            this.OnRender += new RenderCallback(this.EffectLayer_Render);
        }

        public override void Destroy()
        {
            if(m_boundLayer != null)
                m_boundLayer.StopWatchingForChange(LayerChanged_Event);

            // Passing null releases the held texture through the same path used when the texture
            // changes.
            SetEffectTexture(null);
            m_parentRoom.CheckEffectLayers = true;

            base.Destroy();
        }

        public override void BindModelObject(IChangeable _o)
        {
            m_boundLayer = _o as GMREffectLayer;

            if(m_boundLayer != null)
            {
                UpdateEffectTexture();
                m_boundLayer.StartWatchingForChange(LayerChanged_Event);
            }

            // Set even when _o is not an effect layer, which leaves m_boundLayer null.
            m_parentRoom.CheckEffectLayers = true;
        }

        private void LayerChanged_Event(object _sender, string _prop)
        {
            // The sender's type picks the branch. A property object only matters when it is a
            // sprite property whose value changed, and that branch returns without requesting a
            // re-render.
            GMEffectProp properties = _sender as GMEffectProp;
            if(properties != null)
            {
                if(properties.type == eEffectPropType.Sprite && _prop == "value")
                    UpdateEffectTexture();
                return;
            }

            GMREffectLayer layer = _sender as GMREffectLayer;

            if(layer != null)
            {
                if((_prop == "effectType") || (_prop == "properties"))
                {
                    UpdateEffectTexture();
                    m_parentRoom.RequireRender = true;
                    m_parentRoom.CheckEffectLayers = true;
                }
                else if(_prop == "visible")
                {
                    m_parentRoom.RequireRender = true;
                    m_parentRoom.CheckEffectLayers = true;
                }
            }
        }

        void UpdateEffectTexture()
        {
            // Uses the first sprite-typed property. If it names an existing sprite, the path is
            // that sprite's first frame; a sprite with zero frames gives null with no fallback. An
            // empty or unresolved name falls back to the effect type's default texture. With no
            // sprite property the path stays null and the texture is released.
            string type = m_boundLayer.effectType;

            var spriteProperty = m_boundLayer.properties.FirstOrDefault(_prop => _prop.type == eEffectPropType.Sprite);
            string texPath = null;
            if(spriteProperty != null)
            {
                string spriteRef = spriteProperty.value;
                GMSprite sprite = null;
                if(!string.IsNullOrEmpty(spriteRef))
                    sprite = ProjectInfo.Current.FindResourceByName(spriteRef)?.resource as GMSprite;

                if(sprite != null)
                {
                    if(sprite.frames.Any())
                        texPath = sprite.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositePath();
                }
                else
                {
                    texPath = RoomEffectsManager.GetDefaultEffectTex(type);
                }
            }
            SetEffectTexture(texPath);
        }

        void SetEffectTexture(string _path)
        {
            // Treating "" like null stops a switch between the two from reloading the texture.
            if(string.IsNullOrEmpty(_path)) // nulls out empty strings.
                _path = null;

            // An unchanged path does nothing, so neither the texture nor its reference count is
            // touched.
            if(_path != m_effectTexPath)
            {
                if(m_effectTex != null)
                {
                    // Decrementing before Dispose balances the increment made when this texture
                    // was loaded.
                    m_effectTex.GetActualTexture().ImageRef.DecRefCount();
                    m_effectTex.Dispose();
                    m_effectTex = null;
                }

                m_effectTexPath = _path;

                if(_path != null)
                {
                    m_effectTex = TextureManager.Load(_path);
                    m_effectTex.GetActualTexture().ImageRef.IncRefCount();
                    // The load handler removes itself, so it runs once for this texture.
                    if(!m_effectTex.IsLoaded)
                    {
                        m_effectTex.OnLoad += (ImageRef a) =>
                        {
                            m_effectTex.OnLoad.RemoveThis();
                            m_effectTexLoaded = true;
                            if(m_parentRoom != null)
                                m_parentRoom.m_forceRender = 2;
                        };
                    }
                }
            }
        }

        void EffectLayer_Render(TimeSpan _delta, rect _contentRect)
        {
            GMREffectLayer effectLayer = m_boundLayer;
            // Nothing is applied without a bound layer that has an effect type.
            if((effectLayer == null) || string.IsNullOrEmpty(effectLayer.effectType))
                return;

            if(m_parentRoom != null)
            {
                m_parentRoom.ApplyEffectLayer(effectLayer, m_effectTex, m_effectTexLoaded);
                // Cleared after each hand-off so the room learns of a load only once.
                m_effectTexLoaded = false;
            }
        }
    }
}
