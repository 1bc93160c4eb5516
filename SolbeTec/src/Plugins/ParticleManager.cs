/*
 * Keeps the single registered particle renderer; each registration replaces the previous one, and
 * it is null until set.
 */
namespace SolbeTec.Plugins
{
    public static class ParticleManager
    {
        public static IParticleRender ParticleRender { get; private set; }
        public static void RegisterParticleRenderer(IParticleRender _particleRender)
        {
            ParticleRender = _particleRender;
        }
    }
}
