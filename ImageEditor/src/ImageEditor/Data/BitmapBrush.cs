/*
 * Wraps a Bitmap32 used as a painting brush, defaulting to a single semi-transparent pixel, and
 * forwards colour modulation to Bitmap32 once both brushes match in size.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.ImageEditor.Data;

public sealed class BitmapBrush
{
	public Bitmap32 Bitmap { get; private set; }
	public int Width => Bitmap.Width;
	public int Height => Bitmap.Height;
	public float Spacing { get; private set; }

	public BitmapBrush()
	{
		MakePixelBrush();
	}

	public BitmapBrush( int _width, int _height, uint []_data )
	{
		Bitmap = new Bitmap32( _width, _height, _data );
	}

	public BitmapBrush( Bitmap32 _bitmap )
	{
		Bitmap = new Bitmap32( _bitmap.Width, _bitmap.Height, _bitmap.Data );
	}

	private void MakeTestBrush()
	{
		Bitmap = new Bitmap32( 16, 16, null );
		uint []data = Bitmap.Data;

		Colour []cols = new Colour[] 
		{
			new Colour( 255, 0, 0, 255 ),
			new Colour( 0, 255, 0, 128 ),
			new Colour( 0, 0, 255, 64 ),
			new Colour( 255, 255, 255, 255 )
		};

		int curIdx = 0;
		for ( int y=0; y<16; ++y )
		{
			for ( int x=0; x<16; ++x )
			{
				// Picks one of four colours by 8x8 quadrant, for example x=10, y=3 gives index 1,
				// the top-right quadrant.
				int colPick = (y/8)*2 + (x/8);
				uint val = cols[colPick].Value;
				data[curIdx++] = val;
			}
		}
	}

	private void MakePixelBrush()
	{
		// The default brush is one pixel of this fixed colour.
		Colour brushCol = new Colour( 0xff, 0x00, 0xff, 0xc0 );
		uint []data = new uint[] {
			brushCol.Value
		};

		Bitmap = new Bitmap32( 1, 1, data );
	}

	#region Bitmap operations

	internal void ColourModulateFrom( BitmapBrush _srcBrush, Colour _colour )
	{
		// Make sure they're the same size
		if ( this.Width != _srcBrush.Width
			|| this.Height != _srcBrush.Height )
		{
			// A size mismatch is a silent no-op, leaving this brush unchanged.
			return;
		}

		Bitmap.ColourModulateFrom( _srcBrush.Bitmap, _colour );
	}

	#endregion Bitmap operations

}
