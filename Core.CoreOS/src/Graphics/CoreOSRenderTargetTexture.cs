/*
 * Extends a mutable texture with render-target handles so it can be bound as the single colour
 * target with a Depth24Stencil8 depth buffer, resolved, and cleared.
 */
using Core.CoreOS.Graphics.NativeHandles;
using FNA3D;

namespace Core.CoreOS.Graphics
{
    public class CoreOSRenderTargetTexture : CoreOSMutableTexture
    {
        RenderTargetTextureHandles m_RTHandles;

        private CoreOSRenderTargetTexture(RenderTargetTextureHandles handles) : base(handles)
        {
            m_RTHandles = handles;
        }

        public unsafe void SetRenderTarget()
        {
            // The binding is copied into a local because the native call needs its address.
            var binding = m_RTHandles.m_binding;
            FNA3D.FNA3D.FNA3D_SetRenderTargets(
                m_RTHandles.RendererHandle,
                &binding,
                1,
                m_RTHandles.m_depthRenderBuffer,
                DepthFormat.Depth24Stencil8,
                1
            );
        }

        public void ResolveRenderTarget()
        {
            // Same local copy, here passed by reference to the resolve call.
            var binding = m_RTHandles.m_binding;
            FNA3D.FNA3D.FNA3D_ResolveTarget(
                m_RTHandles.RendererHandle,
                ref binding
            );
        }

        public void ClearRenderTarget()
        {
            Renderer.ClearRenderTarget(m_RTHandles.RendererHandle);
        }
    }
}
