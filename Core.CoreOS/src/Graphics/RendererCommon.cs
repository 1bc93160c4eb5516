using System;
using Core.CoreOS.System;

namespace Core.CoreOS.Graphics
{
    /// <summary>
    /// Enum to define available parameter values for PETBlend integer value.
    /// </summary>
    public enum RendererBlend
    {
        /// <summary>
        /// Values are implicit, from Zero = 0 to InvBlendFactor = 12. Reordering or inserting
        /// changes every later integer.
        /// </summary>
        Zero,
        One,
        SrcColour,
        InvSrcColour,
        SrcAlpha,
        InvSrcAlpha,
        DestAlpha,
        InvDestAlpha,
        DestColour,
        InvDestColour,
        SrcAlphaSat,             // alpha saturation of source color
        BlendFactor,
        InvBlendFactor,
    };

    /// <summary>
    /// Enum to define individual bit flags used in constructing PETClearFlags integer.
    /// </summary>
    public enum RendererClearFlags
    {
        /// <summary>
        /// The bits combine: colour plus depth is 3, and all three are 7. Without [Flags], ToString
        /// prints such combinations as a number.
        /// </summary>
        RendererClearColour = 0x00000001,
        RendererClearDepth = 0x00000002,
        RendererClearStencil = 0x00000004,
    };

    /// <summary>
    /// Enum to define avaialble parameters to PETTextureFlags integer.
    /// </summary>
    public enum RendererTextureFlags
    {
        /// <summary>
        /// Values run from Linear = 0 to MinPointMagLinearMipPoint = 8. Default is an alias of
        /// MinLinearMagPointMipLinear (5), not a separate value.
        /// </summary>
        Linear = 0,
        Nearest,
        Anisotropic,
        LinearMipPoint,
        PointMipLinear,
        MinLinearMagPointMipLinear,
        MinLinearMagPointMipPoint,
        MinPointMagLinearMipLinear,
        MinPointMagLinearMipPoint,

        Default = MinLinearMagPointMipLinear
    };

    /// <summary>
    /// Enum to define avaialble parameters to PETTextureMode integer.
    /// </summary>
    public enum RendererTextureMode
    {
        /// <summary>
        /// Implicit values: Wrap = 0, Clamp = 1, Mirror = 2.
        /// </summary>
        Wrap = 0,
        Clamp,
        Mirror,
    };

    /// <summary>
    /// Enum to define avaialble parameters to PETDepthFormat integer.
    /// </summary>
    public enum RendererDepthFormat
    {
        /// <summary>
        /// None = 0 is also the default value of an uninitialised RendererDepthFormat field.
        /// </summary>
        None = 0,
        D16,
        D24,
        D24S8,
    };

    /// <summary>
    /// Enum to define avaialble parameters to PETVBufferUsage integer.
    /// </summary>
    public enum RendererVBufferUsage
    {
        None = 0,
        WriteOnly
    };

    /// <summary>
    /// Enum to define avaialble parameters to PETVBufferData integer.
    /// </summary>
    public enum RendererVBufferData
    {
        None = 0,
        Discarded,
        NoOverwrite
    };

    /// <summary>
    /// Enum to define avaialble parameters to PETPrimType integer.
    /// </summary>
    public enum RendererPrimType
    {
        /// <summary>
        /// TriList = 0 is what an unset RendererPrimType field holds.
        /// </summary>
        TriList = 0,
        TriStrip,
        LineList,
        LineStrip,
        PointList
    };
    /// <summary>
    /// Structure defining a render target.
    /// </summary>
    public struct RendererRenderTarget
    {
        // Width of the render target.
        public int width;   
        // Height of the render target.
        public int height;
        // Level of the render target (mipmapping).
        public int level;  
        // Multisample count (for antialiasing).
        public int multiSampleCount;
        // Texture on graphics card.  
        public IntPtr texture;
        // Colour buffer on graphics card.
        public IntPtr colourBuffer;
        // Context to comunicate with video card.
        public IntPtr Window;
        public IntPtr Renderer;
    };

    /// <summary>
    /// Enum to define the current state of the window.
    /// </summary>
    public enum WindowState
    {
        /// <summary>
        /// Explicit values, so the integers stay fixed if members are reordered.
        /// </summary>
        Normal = 0,
        Minimized = 1,
        Maximized = 2,
        Fullscreen = 3
    }
}
