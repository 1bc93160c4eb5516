/*
 * Stores a per-channel colour transform: each channel becomes channel × multiplier / 255 + offset,
 * clamped to 0–255. A multiplier of 255 keeps the channel as it is, and the offset is added after
 * scaling. Packed 32-bit colours in RGBA or ABGR byte order are unpacked, run through
 * TransformRgba and packed again. GetColourFromRgba does the same work in floating point to build
 * a Colour. Mult combines two transforms so that the result stands for applying the first one and
 * then the second.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences.Render;

public sealed class ColorTransform
{
	/// <summary>
	/// Starts as the identity, with full multipliers and zero offsets, so IsIdentity returns true.
	/// </summary>
	public ColorTransform()
	{
		mr = mg = mb = ma = 255;
		ar = ag = ab = aa = 0;
	}
	
	/// <summary>
	/// Calls the identity constructor first, so the offsets stay zero and only the multipliers come
	/// from the colour.
	/// </summary>
	public ColorTransform(Colour _multiply) : this()
	{
		mr = _multiply.red;
		mg = _multiply.green;
		mb = _multiply.blue;
		ma = _multiply.alpha;
	}
	
	public ColorTransform(Colour _multiply, Colour _add) : this(_multiply)
	{
		ar = _add.red;
		ag = _add.green;
		ab = _add.blue;
		aa = _add.alpha;
	}
	
	/// <summary>
	/// Values are stored as given, without clamping. A negative multiplier inverts a channel, as in
	/// ShapeRenderer's overlay transform.
	/// </summary>
	public ColorTransform(int _redmul, int _greenmul, int _bluemul, int _alphamul, int _redadd, int _greenadd, int _blueadd, int _alphaadd )
	{
		mr = _redmul;
		mg = _greenmul;
		mb = _bluemul;
		ma = _alphamul;
		ar = _redadd;
		ag = _greenadd;
		ab = _blueadd;
		aa = _alphaadd;
	}
	
	public ColorTransform(ColorTransform _coltrans)
	{
		ar = _coltrans.ar;
		ag = _coltrans.ag;
		ab = _coltrans.ab;
		aa = _coltrans.aa;
		mr = _coltrans.mr;
		mg = _coltrans.mg;
		mb = _coltrans.mb;
		ma = _coltrans.ma;
	}
	
	public bool IsIdentity()
	{
		if(  mr != 255 ||
			 mg != 255 ||
			 mb != 255 ||
			 ma != 255 ||
			 ar != 0 ||
			 ag != 0 ||
			 ab != 0 ||
			 aa != 0)
		{
			return false;
		}
		return true;
	}
	
	[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
	public uint GetUintColourFromRgba(uint rgba)
	{
		// The unsigned shift keeps the top byte non-negative even when the cast to int gives a
		// negative number, so red stays in 0–255.
		int r = ((int)rgba) >>> 24;
		int g = (((int)rgba) >> 16) & 0xff;
		int b = (((int)rgba) >> 8) & 0xff;
		int a = ((int)rgba) & 0xff;
		TransformRgba( ref r, ref g, ref b, ref a );
		
		return (uint)((r << 24) | (g << 16) | (b << 8) | (a));
	}
	
	[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
	public uint GetUintColourFromAbgr(uint abgr)
	{
		int a = ((int)abgr) >>> 24;
		int b = (((int)abgr) >> 16) & 0xff;
		int g = (((int)abgr) >> 8) & 0xff;
		int r = ((int)abgr) & 0xff;
		TransformRgba( ref r, ref g, ref b, ref a );
		
		return (uint)((a << 24) | (b << 16) | (g << 8) | (r));
	}
	
	[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
	public void TransformRgba(ref int red, ref int green, ref int blue, ref int alpha)
	{
		// Uses integer maths. For example, red 200 with multiplier 128 and offset 10 gives 25600 /
		// 255 = 100, plus 10 is 110. The clamp that follows catches results from negative
		// multipliers or large offsets.
		red   = (((red   * this.mr) / 255) + this.ar);
		green = (((green * this.mg) / 255) + this.ag);
		blue  = (((blue  * this.mb) / 255) + this.ab);
		alpha = (((alpha * this.ma) / 255) + this.aa);

		// Clamp values

		red   = (red   < 0 ? 0 : red >   255 ? 255 : red);
		green = (green < 0 ? 0 : green > 255 ? 255 : green);
		blue  = (blue  < 0 ? 0 : blue >  255 ? 255 : blue);
		alpha = (alpha < 0 ? 0 : alpha > 255 ? 255 : alpha);
	}
	
	[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
	public Colour ToColour()
	{
		// Passing opaque white makes every channel fraction 1.0, so each output channel is its
		// multiplier plus its offset, clamped. The identity transform yields white.
		return GetColourFromRgba(0xffffffff, this);
	}
	
	[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
	public static Colour GetColourFromRgba(uint rgba, ColorTransform _coltrans)
	{
		// Channels become fractions from 0 to 1 here. Multiplying by a multiplier in 0–255 brings
		// them back to the 0–255 range before the offset is added.
		float red = ((float)(byte)(rgba >> 24)) / 255.0f;
		float green = ((float)(byte)(rgba >> 16)) / 255.0f;
		float blue = ((float)(byte)(rgba >> 8)) / 255.0f;
		float alpha = ((float)(byte)(rgba)) / 255.0f;
		if (_coltrans != null)
		{
			red = (red * _coltrans.mr + _coltrans.ar);
			green = (green * _coltrans.mg + _coltrans.ag);
			blue = (blue * _coltrans.mb + _coltrans.ab);
			alpha = (alpha * _coltrans.ma + _coltrans.aa);
			red = red < 0 ? 0 : red > 255 ? 255 : red;
			green = green < 0 ? 0 : green > 255 ? 255 : green;
			blue = blue < 0 ? 0 : blue > 255 ? 255 : blue;
			alpha = alpha < 0 ? 0 : alpha > 255 ? 255 : alpha;
		}
		return new Colour((int)red, (int)green, (int)blue, (int)alpha);
	}
	
	[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
	public static ColorTransform Mult(ColorTransform _c1, ColorTransform _c2)
	{
		ColorTransform ret = new ColorTransform();
		// Multipliers combine as their product shifted right by 8. The first transform's offsets
		// are scaled by the second transform's multipliers, and then the second's offsets are
		// added, so the first transform is applied before the second.
		ret.mr = (_c1.mr * _c2.mr) >> 8;
		ret.mg = (_c1.mg * _c2.mg) >> 8;
		ret.mb = (_c1.mb * _c2.mb) >> 8;
		ret.ma = (_c1.ma * _c2.ma) >> 8;
		ret.ar =   ((_c1.ar * _c2.mr) >> 8) +   _c2.ar;
		ret.ag =   ((_c1.ag * _c2.mg) >> 8) +   _c2.ag;
		ret.ab =   ((_c1.ab * _c2.mb) >> 8) +   _c2.ab;
		ret.aa =   ((_c1.aa * _c2.ma) >> 8) +   _c2.aa;
		return ret;
	}
	
	private int mr;
	private int mg;
	private int mb;
	private int ma;
	private int ar;
	private int ag;
	private int ab;
	private int aa;
}
