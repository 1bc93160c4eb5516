using System;
using System.Diagnostics.CodeAnalysis;

using Core.CoreOS.Input;

namespace Core.CoreOS.System.MacOS
{
    /*
     * https://developer.apple.com/documentation/foundation?language=objc
     * https://developer.apple.com/documentation/appkit?language=objc
     */

    [Flags]
    public enum SymbolLookupFlags
    {
        //
        // Summary:
        //     No lookup flags.
        Bind = 0,
        //
        // Summary:
        //     Causes the dynamic linker to relocate all undefined symbols immediately. See man
        //     dlopen and man ld. This is legacy don't use
        BindNow = 1,
        //
        // Summary:
        //     Causes the linker to treat common symbols in the library as global definitions.
        //     See the ld (“link editor”) man page. This is legacy don't use
        BindFully = 2,
        //
        // Summary:
        //     Causes dlopen to return NULL on error, even if some symbols were loaded successfully.
        ReturnOnError = 4
    }

    /// <summary>
    /// Single bits that combine with |, e.g. ReturnOnError | WithSearching is 3.
    /// </summary>
    [Flags]
    public enum AddImageFlags
    {
        ReturnOnError         = 1 << 0,
        WithSearching         = 1 << 1,
        ReturnOnlyIfLoaded    = 1 << 2
    }

    [Flags]
    public enum BlockFlags
    {
        /// <summary>
        /// Low 16 bits hold the count: 0x10003 &amp; 0xffff gives 3.
        /// </summary>
        BLOCK_REFCOUNT_MASK       = 0xffff,
        BLOCK_NEEDS_FREE          = 1 << 24,
        BLOCK_HAS_COPY_DISPOSE    = 1 << 25,
        BLOCK_HAS_CTOR            = 1 << 26,
        BLOCK_IS_GC               = 1 << 27,
        BLOCK_IS_GLOBAL           = 1 << 28,
        BLOCK_HAS_DESCRIPTOR      = 1 << 29
    }

    public enum NSOpenGLProfile
    {
        /// <summary>
        /// VersionLegacy is 1 &lt;&lt; 12, which is 4096; keep both values as given.
        /// </summary>
        VersionLegacy                             = 1 << 12,
        Version3_2Core                            = 12800
    }

    /// <summary>
    /// Values come from declaration order, 0 to 2; reordering renumbers them.
    /// </summary>
    public enum NSApplicationActivationPolicy
    {
        Regular,
        Accessory,
        Prohibited,
    }

    public enum NSBackingStore
    {
        Retained,
        Nonretained,
        Buffered,
    }

    /// <summary>
    /// The ulong backing lines up with the ulong overloads of SendIntPtr and SendVoid.
    /// </summary>
    [Flags]
    public enum NSBitmapFormat : ulong
    {
        AlphaFirst              = 1,
        AlphaNonpremultiplied   = 1 << 1,
        FloatingPointSamples    = 1 << 2
    }

    [Flags]
    public enum NSEventModifierMask : uint
    {
        /// <summary>
        /// Modifier bits sit in bits 16 to 23; the low 16 bits hold none.
        /// </summary>
        NoneEventModifier                     = 0,
        AlphaShiftKeyMask                     = 1 << 16,
        ShiftKeyMask                          = 1 << 17,
        ControlKeyMask                        = 1 << 18,
        AlternateKeyMask                      = 1 << 19,
        CommandKeyMask                        = 1 << 20,
        NumericPadKeyMask                     = 1 << 21,
        HelpKeyMask                           = 1 << 22,
        FunctionKeyMask                       = 1 << 23,
        /// <summary>
        /// Keeps only the high 16 bits, e.g. 0x00120005 gives 0x00120000, which is Shift plus
        /// Command.
        /// </summary>
        DeviceIndependentModifierFlagsMask    = 0xffff0000
    }

    public enum eGestureType
    {
        Magnification,          // pinch
        Rotation                // rotate 2 fingers
    }
 
}
