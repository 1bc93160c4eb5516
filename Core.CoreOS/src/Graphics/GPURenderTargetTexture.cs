/*
 * A mutable texture that can also be used as a render target. The factory creates a render-target
 * Color texture, an optional D24S8 depth-stencil buffer and a color renderbuffer tied to the
 * texture, and stores them with an FNA3D binding in RenderTargetTextureHandles. That handle object
 * is registered so it can release the extra buffers. SetRenderTarget binds the target,
 * ResolveRenderTarget resolves it through FNA3D, and ClearRenderTarget clears the renderer's
 * target.
 */
using FNA3D;

using Core.CoreOS.Graphics.NativeHandles;

namespace Core.CoreOS.Graphics;

public class GPURenderTargetTexture : GPUMutableTexture
{
    private RenderTargetTextureHandles m_RTHandles;

    private GPURenderTargetTexture( RenderTargetTextureHandles handles ) : base( handles ) 
    {
        m_RTHandles = handles;
    }

    public static GPURenderTargetTexture CreateRenderTarget( nint _renderer, bool useStencilBuffer, int _width, int _height )
    {
        if ( DimensionsAreValidForCreate( _width, _height ))
        {
            nint texturePtr = FNA3D.FNA3D.FNA3D_CreateTexture2D(_renderer, SurfaceFormat.Color, _width, _height, levelCount: 1, isRenderTarget: 1);
            if ( texturePtr != IntPtr.Zero )
            {
                nint depthRenderBuffer = IntPtr.Zero;
                // The depth-stencil buffer exists only when useStencilBuffer is set; otherwise it
                // stays zero and zero is passed when binding.
                if(useStencilBuffer)
                {
                    depthRenderBuffer = Renderer.CreateDepthStencilRenderBuffer( _renderer, _width, _height, RendererDepthFormat.D24S8, _sampleCount: 1 );
                }
                IntPtr colorBuffer = FNA3D.FNA3D.FNA3D_GenColorRenderbuffer(_renderer, _width, _height, SurfaceFormat.Color, multiSampleCount: 1, texturePtr);
                FNA3D.FNA3D.FNA3D_RenderTargetBinding binding = new FNA3D.FNA3D.FNA3D_RenderTargetBinding{
                                    type = 0, //FNA3D_RenderTargetProvider
                                    data1 = _width, data2 = _height,
                                    levelCount = 0,
                                    multiSampleCount = 1,
                                    texture = texturePtr,
                                    colorBuffer = colorBuffer
                                };
                var rthandles = new RenderTargetTextureHandles( _renderer, texturePtr, colorBuffer, depthRenderBuffer, binding );
                var obj = new GPURenderTargetTexture( rthandles );
                obj.Width  = _width;
                obj.Height = _height;

                // Zero-filled pixels are uploaded, so a new target starts with every Color value
                // at 0, which is transparent black.
                uint[] tempbuff = new uint[_width*_height];
                obj.SetWholeTextureData2D( 0, tempbuff );

                s_apiHandleManager.RecordAssociation( obj, rthandles );
                return obj;
            }
        }
        return null;
    }

    public unsafe void SetRenderTarget()
    {
        // m_binding is a property, so its address cannot be taken; a local copy is passed instead,
        // and the stored binding is left unchanged.
        var bindingCopy = m_RTHandles.m_binding;
        // preserveTargetContents set to 1 keeps what was drawn into the target before it was bound
        // again.
        FNA3D.FNA3D.FNA3D_SetRenderTargets(m_RTHandles.RendererHandle, &bindingCopy, numRenderTargets: 1, m_RTHandles.m_depthRenderBuffer, FNA3D.DepthFormat.Depth24Stencil8, preserveTargetContents: 1);
    }

    public void ResolveRenderTarget()
    {
        var bindingCopy = m_RTHandles.m_binding;
        FNA3D.FNA3D.FNA3D_ResolveTarget(m_RTHandles.RendererHandle, ref bindingCopy);
    }

    public void ClearRenderTarget()
    {
        Renderer.ClearRenderTarget(m_RTHandles.RendererHandle);
    }
}
