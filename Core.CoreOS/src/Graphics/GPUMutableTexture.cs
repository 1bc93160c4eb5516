/*
 * A GPU texture whose pixels can be rewritten after creation. The factory creates an FNA3D Color
 * texture and wraps its renderer and texture handles. It records the object with the base class's
 * handle manager, so those handles are released through BasicTextureHandles. Each upload method
 * checks its input first and silently does nothing when the check fails.
 */
using System.Runtime.CompilerServices;

using FNA3D;

using Core.CoreOS.Graphics.NativeHandles;

namespace Core.CoreOS.Graphics;

public class GPUMutableTexture : GPUBaseTexture
{
    // this object is only constructed by our static factory function
    internal GPUMutableTexture( BasicTextureHandles handles ) : base( handles ) {}

    public static GPUMutableTexture CreateTexture( nint _renderer, int _width, int _height, int _levelCount )
    {
        // Returns null for invalid dimensions or when FNA3D returns a zero texture handle.
        if ( DimensionsAreValidForCreate( _width, _height ))
        {
            nint result = FNA3D.FNA3D.FNA3D_CreateTexture2D(_renderer, SurfaceFormat.Color, _width, _height, _levelCount, isRenderTarget: 0);
            if ( result != IntPtr.Zero )
            {
                var obj = new GPUMutableTexture( new BasicTextureHandles( _renderer, result ) );
                obj.Width  = _width;
                obj.Height = _height;
                s_apiHandleManager.RecordAssociation( obj, obj.m_Handles );
                return obj;
            }
        }
        return null;
    }


    [MethodImpl( MethodImplOptions.AggressiveInlining )]
    public void SetTextureData2D( int _x, int _y, int _w, int _h, int _level, UInt32[] _uintData )
    {
        // Uploads only when the data is present and the rectangle fits inside the texture;
        // otherwise nothing happens.
        if ( _uintData != null && RectangleLiesWithinTexture( _x, _y, _w, _h, 1 ))
        {
            Renderer.UncheckedSetTextureData2D( m_Handles.RendererHandle, m_Handles.TextureHandle, _x, _y, _w, _h, _level, _uintData );
        }
    }

    [MethodImpl( MethodImplOptions.AggressiveInlining )]
    public void SetWholeTextureData2D( int _level, UInt32[] _uintData )
    {
        int fullsize = Width * Height;
        // Requires exactly Width times Height elements: a 256 by 128 texture needs 32768, and any
        // other length, or a zero size, is ignored.
        if ( fullsize > 0 && _uintData != null && _uintData.Length == fullsize )
        {
            Renderer.UncheckedSetTextureData2D( m_Handles.RendererHandle, m_Handles.TextureHandle, 0, 0, Width, Height, _level, _uintData );
        }
    }

    [MethodImpl( MethodImplOptions.AggressiveInlining )]
    public void SetTextureData2D( int _x, int _y, int _w, int _h, int _level, Byte[] _argbData )
    {
        if ( _argbData != null && RectangleLiesWithinTexture( _x, _y, _w, _h, sizeof(byte) ))
        {
            Renderer.UncheckedSetTextureData2D( m_Handles.RendererHandle, m_Handles.TextureHandle, _x, _y, _w, _h, _level, _argbData );
        }
    }
}
