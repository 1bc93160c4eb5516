/*
 * A GPU texture whose pixels are uploaded once, at creation, and offers no methods to change them
 * afterwards.
 */
using FNA3D;

using Core.CoreOS.Graphics.NativeHandles;

namespace Core.CoreOS.Graphics;

public class GPUReadOnlyTexture : GPUBaseTexture
{
    // this object is only constructed by our static factory function
    GPUReadOnlyTexture( BasicTextureHandles handles ) : base( handles ) {}

    public static GPUReadOnlyTexture CreateReadOnlyTexture( nint _renderer, int _width, int _height, UInt32[] _uintData )
    {
        // The size product is computed as a long, so large dimensions cannot overflow int; for 100
        // by 50, at least 5000 elements are needed, and longer arrays also pass.
        if ( DimensionsAreValidForCreate( _width, _height ) && _uintData != null && _uintData.LongLength >= (long)_width * _height )
        {
            nint result = FNA3D.FNA3D.FNA3D_CreateTexture2D(_renderer, SurfaceFormat.Color, _width, _height, levelCount: 1, isRenderTarget: 0);
            if ( result != IntPtr.Zero )
            {
                // The pixels are uploaded before the handles are wrapped and registered.
                Renderer.UncheckedSetTextureData2D( _renderer, result, 0, 0, _width, _height, 0, _uintData );
                var obj = new GPUReadOnlyTexture( new BasicTextureHandles( _renderer, result ) );
                obj.Width  = _width;
                obj.Height = _height;
                s_apiHandleManager.RecordAssociation( obj, obj.m_Handles );
                return obj;
            }
        }
        return null;
    }
}
