/*
 * Serves the editor for a particle emitter. An emitter whose parent is the project shows the
 * particle system's icon. After loading, preset names stored on the emitter are resolved through
 * the particle renderer.
 */
using SolbeTec.Plugins;

namespace SolbeTec.Resources
{
    public class GMPSEmitterAdapter : IDEResourceAdapter
    {
        public override string iconPath
        {
            get
            {
                GMPSEmitter emitter = Resource as GMPSEmitter;
                if (emitter is {parent: GMProject})
                {
                    IDEAssetData data = IDEAssetData.GetData<GMParticleSystem>();
                    if (data != null)
                    {
                        // The font icon is preferred, and the icon path is the fallback.
                        return data.fontIcon ?? data.iconPath;
                    }
                }

                return base.iconPath;
            }
        }
        
        public GMPSEmitterAdapter(ResourceBase _res) : base(_res)
        {
        }

        /// <summary>
        /// Skipped when no particle renderer is present. An empty preset name leaves its matching
        /// id untouched.
        /// </summary>
        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
            IParticleRender render = ParticleManager.ParticleRender;
            if (render != null)
            {
                if (Resource is GMPSEmitter obj)
                {
                    if (!string.IsNullOrEmpty(obj.spawnOnDeathGMPreset))
                    {
                        obj.spawnOnDeathId = render.GetGMPreset(obj.spawnOnDeathGMPreset);
                    }

                    if (!string.IsNullOrEmpty(obj.spawnOnUpdateGMPreset))
                    {
                        obj.spawnOnUpdateId = render.GetGMPreset(obj.spawnOnUpdateGMPreset);
                    }
                }
            }
        }
    }
}
