/*
 * Holds the native FNA3D handles behind a texture so the handle manager can release them and
 * describe them in traces. ReleaseAPIHandles hands each handle to FNA3D's dispose call and then
 * zeroes it, so a repeated call finds nothing left to release. The render-target subclass frees
 * its renderbuffers first and then calls the base method for the texture.
 */
using Core.CoreOS.Library;

namespace Core.CoreOS.Graphics.NativeHandles;

internal class BasicTextureHandles : HandleReleaser
{
    public IntPtr TextureHandle   { get; private set; }
    public IntPtr RendererHandle  { get; private set; }

    internal BasicTextureHandles( IntPtr _rendererHandle, IntPtr _textureHandle )
    {
        this.RendererHandle = _rendererHandle;
        this.TextureHandle  = _textureHandle;
    }

    public override void ReleaseAPIHandles()
    {
        // Both handles must be nonzero; once zeroed below, later calls do nothing.
        if ( RendererHandle != IntPtr.Zero && TextureHandle != IntPtr.Zero )
        {
            // The renderer's render target is cleared before the texture is handed to FNA3D for
            // disposal.
            Renderer.ClearRenderTarget( RendererHandle );
            FNA3D.FNA3D.FNA3D_AddDisposeTexture( RendererHandle, TextureHandle );
            RendererHandle = IntPtr.Zero;
            TextureHandle  = IntPtr.Zero;
        }
    }

    public override string DetailTraceString()
    {
        // X8 pads to at least eight hex digits, so 0xABCD prints as 0x0000ABCD; wider 64-bit
        // values print in full.
        return $"BasicTextureHandles: texture handle 0x{TextureHandle:X8} on renderer 0x{RendererHandle:X8}";
    }
}


internal class RenderTargetTextureHandles : BasicTextureHandles
{
    /// <summary>
    /// m_surfaceID holds the color renderbuffer that GPURenderTargetTexture passes in.
    /// </summary>
    public IntPtr                          m_surfaceID         { get; private set; }
    public IntPtr                          m_depthRenderBuffer { get; private set; }
    public FNA3D.FNA3D.FNA3D_RenderTargetBinding m_binding           { get; private set; }

    internal RenderTargetTextureHandles( IntPtr _rendererHandle, IntPtr _textureHandle, IntPtr _surfaceID, 
                                         IntPtr _depthRenderBuffer, FNA3D.FNA3D.FNA3D_RenderTargetBinding _binding  )
        : base( _rendererHandle, _textureHandle )
    {
        this.m_surfaceID          = _surfaceID;
        this.m_depthRenderBuffer  = _depthRenderBuffer;
        this.m_binding            = _binding;
    }

    public override void ReleaseAPIHandles()
    {
        // Each renderbuffer is disposed only if present and is then zeroed, so repeated releases
        // are no-ops.
        if ( IntPtr.Zero != m_surfaceID )
        {
            FNA3D.FNA3D.FNA3D_AddDisposeRenderbuffer( RendererHandle, m_surfaceID );
            m_surfaceID = IntPtr.Zero;
        }
        if ( IntPtr.Zero != m_depthRenderBuffer )
        {
            FNA3D.FNA3D.FNA3D_AddDisposeRenderbuffer( RendererHandle, m_depthRenderBuffer );
            m_depthRenderBuffer = IntPtr.Zero;
        }
        // Called last, because the renderbuffer disposals above need RendererHandle, which the
        // base method zeroes.
        base.ReleaseAPIHandles();
    }

    public override string DetailTraceString()
    {
        // Absent or released buffers print as placeholder text instead of a zero handle.
        string surfString = ( m_surfaceID         == IntPtr.Zero ) ? "(no surface)": $"surface handle 0x{m_surfaceID:X8}";
        string rbufString = ( m_depthRenderBuffer == IntPtr.Zero ) ? "(no depth buffer)": $"depth render buffer 0x{m_depthRenderBuffer:X8}";
        string baseString = base.DetailTraceString();
        return $"RenderTargetTextureHandles: {surfString} {rbufString} {baseString}";
    }
}
