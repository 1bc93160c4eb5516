/*
 * Describes installed font families, each listing faces by face, style and file name, with
 * LoadTypeFace returning a face's bytes.
 */
using System.Collections.Generic;

namespace SolbeTec.Core.Utils.SystemFonts
{
    public interface ISystemFontFace
    {
        public string FaceName { get; }
        public string StyleName { get; }
        public string FileName { get; }
        byte[] LoadTypeFace();
    }

    public interface ISystemFontFamily
    {
        public string Family { get; }
        public IReadOnlyList<ISystemFontFace> Faces { get; }
    }
}
