/*
 * Declares the enumerations for fixed-point rounding and for a sound's compression, channel type
 * and bit depth.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GMX;
using System.Runtime.Serialization.Formatters;
using SolbeTec.Core;
using SolbeTec.GUI.Gadgets;
using MQTTnet.Implementations;
using QRCoder;
using System.Windows;

namespace SolbeTec.MVCFormat
{
    public enum eFixedPointRounding
    {
        Floor,
        Round,
        Ceil
    }
    /// <summary>
    /// No values are given, so the members count up from 0 in order: Uncompressed is 0 and
    /// CompressedAndStreamed is 3.
    /// </summary>
    public enum eGMSoundCompression
    {
        Uncompressed,
        Compressed,
        DecompressOnLoad,
        CompressedAndStreamed
    }
    public enum eGMSoundType
    {
        Mono,
        Stereo,
        /// <summary>
        /// Leading underscores only make these names valid identifiers.
        /// </summary>
        _3D
    }
    public enum eGMSoundBitDepth
    {
        _8bit,
        _16bit
    }
}
