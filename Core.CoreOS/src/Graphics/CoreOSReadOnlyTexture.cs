/*
 * Texture type that adds no writes, exposing only the base class's reads.
 */
using Core.CoreOS.Graphics.NativeHandles;

namespace Core.CoreOS.Graphics
{
    public class CoreOSReadOnlyTexture : CoreOSBaseTexture
    {
        private CoreOSReadOnlyTexture(BasicTextureHandles handles) : base(handles) {}
    }
}
