/*
 * Holds font settings that can be copied from another instance or read from a dictionary with
 * defaults for missing keys, and compared field by field through IsEqual.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	public class FontFaceInfo
	{
		public string Face { get; set; }
		public int Size { get; set; }
		public bool UseLigatures { get; set; }
		public bool UseAntiAliasing { get; set; }


		public FontFaceInfo()
		{
		}

		public FontFaceInfo(FontFaceInfo other)
		{
			if (other == null)
			{
				throw new ArgumentNullException(nameof(other));
			}
			
			this.Face = other.Face;
			this.Size = other.Size;
			this.UseLigatures = other.UseLigatures;
			this.UseAntiAliasing = other.UseAntiAliasing;
		}

		public FontFaceInfo(Dictionary<string, object> dict)
		{
			// Each missing key takes the default passed as the second argument.
			this.Face = (string)dict.GetValueOrDefault("Face", "Droid Sans Mono");
			// Size is unboxed as long, the numeric type the dictionary is expected to hold, then
			// narrowed to int; a boxed int here throws InvalidCastException.
			this.Size = (int)(long)dict.GetValueOrDefault("Size", 10L);
			this.UseLigatures = (bool)dict.GetValueOrDefault("UseLigatures", false);
			this.UseAntiAliasing = (bool)dict.GetValueOrDefault("UseAntiAliasing", true);
		}

		public bool IsEqual(FontFaceInfo other)
		{
			return other != null
				&& other.Face == this.Face
				&& other.Size == this.Size
				&& other.UseLigatures == this.UseLigatures
				&& other.UseAntiAliasing == this.UseAntiAliasing;
		}
	}
}
