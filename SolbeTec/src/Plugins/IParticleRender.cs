using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins
{
    public interface IParticleRender
    {
        /// <summary>
        /// Creates an instance of a particle system
        /// </summary>
        /// <param name="_psys"> The particle system asset </param>
        /// <returns> The particle emitter instance </returns>
        IParticleSystemInstance CreatePSInstance(GMParticleSystem _psys);

        /// <summary>
        /// Finds and returns the named emitter (preset)
        /// </summary>
        /// <param name="name"> The qualified namespaced name of the emitter including file </param>
        /// <returns> The emitter, or null if not found </returns>
        GMPSEmitter GetGMPreset(string name);
    }

    /// <summary>
    /// UpdateParticles reports false when a redraw may be needed, so do not read true as "changed".
    /// DrawParticles gives Colour a null default, which compiles only because Colour is a reference
    /// type; null stands for white. Both optional bool parameters default to false.
    /// </summary>
    public interface IParticleSystemInstance
    {
        /// <summary>
        /// The particle system that this instance is made from
        /// </summary>
        GMParticleSystem ParticleSystem { get; }

        /// <summary>
        /// Updates the particles in the particle system, spamming new particles from any emitters
        /// </summary>
        /// <param name="_loopBurst"> When true, burst particle systems are forcibly reset every update</param>
        /// <returns> false if something might need re-rendering </returns>
        bool UpdateParticles(bool _loopBurst = false);

        /// <summary>
        /// Draws the particle system to screen
        /// </summary>
        /// <param name="_x"> The x position offset </param>
        /// <param name="_y"> The y position offset </param>
        /// <param name="_colour"> The colour multiply (defaults to white) </param>
        void DrawParticles(float _x, float _y, Colour _colour = null);

        /// <summary>
        /// Resets the particles for this instance (performs a startup reset)
        /// </summary>
        /// <param name="_burstTypeOnly">Only resets the particles if the PS contains a type that is bursting</param>
        void ResetParticles(bool _burstTypeOnly = false);
    }
}
