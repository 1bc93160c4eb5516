/*
 * Draws a colour-picker slider as a strip of flat colour bands instead of a smooth ramp, for
 * whichever channel the base class builds: value, saturation, hue, one RGB channel or alpha.
 * Sections sets how many bands the bar is split into, and Gradient sets how far the channel moves
 * from one band to the next. The constructor hooks layout and slider-change events that keep
 * Offset in step with SliderValue. Each Create*Slider override reads the stored HSV, fills a pixel
 * array band by band along SliderDirection and swaps it into SliderTexture. UpdateHSV stores a new
 * colour, rebuilds the texture, then refreshes Offset.
 */
using System;
using System.Numerics;

using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets;

public class SegmentedColourSlider : ColourSlider
{
	/// <summary>
	/// Half the bands times Gradient, set on layout; for example Gradient 10 and Sections 7 give 3
	/// * 10 = 30.
	/// </summary>
	float StartRange;
	float Centre;
	/// <summary>
	/// Recomputed as StartRange - SliderValue * Gradient * Gradient on layout, on every slider
	/// change and in UpdateHSV; the hue texture and SegmentedValue both read it.
	/// </summary>
	float Offset;
	/// <summary>
	/// Channel value of the first band, rewritten by every texture build: 0 for value and
	/// saturation, shifted values for hue, RGB and alpha.
	/// </summary>
	float StartValue;
	
	/// <summary>
	/// Channel step between adjacent bands; the value and saturation builds treat it as percent,
	/// the RGB and alpha builds divide it by 100.
	/// </summary>
	[CSS("gradient", "Gradient between each block", eCSSMode.Style)]
	public int Gradient { get; set; }
	[CSS("sections", "How many sections to split bar into", eCSSMode.Style)]
	public int Sections { get; set; }

    /// <summary>
    /// After a hue build this equals StartValue + StartRange - Offset = hue; once the slider moves
    /// it becomes hue + (new - old slider value) * Gradient squared. After a value or saturation
    /// build StartValue is 0, so it is SliderValue * Gradient squared, e.g. 0.5 * 100 = 50.
    /// </summary>
    public float SegmentedValue
    {
        get
        {
            return StartValue + (StartRange - Offset);
        }
    }

    public SegmentedColourSlider() : base()
    {
		StyleName = "segmented_colour_slider";
		Slider_StyleName = "segmented_colour_slider";
		SliderBar_StyleName = "segmented_colour_slider_bar";
		Thumb_StyleName = "segmented_colour_slider_thumb";
		
		// Runs on each layout pass so the drag step and start position follow the current Gradient
		// and Sections. Example with MaxValue 100, Gradient 10, Sections 10: FlowIncrement 10,
		// Centre 5 * 10 = 50, StartRange 50, Offset 50 - 50 * 100 = -4950.
		OnLayoutCreated.DoEveryTime(() =>
		{
			FlowIncrement = MaxValue / Gradient;
			MinDragIncrement = FlowIncrement;
			Centre = (int)Math.Floor(Sections / 2f) * FlowIncrement;
			SliderValue = Centre;
            StartRange = Gradient * (int)Math.Floor(Sections / 2f);
			Offset = StartRange - Centre * Gradient * Gradient;
		});

		// Keeps Offset tied to the live slider value with the same formula used on layout.
		OnSliderValueChanged.DoEveryTime((float value) => {
			Offset = StartRange - value * Gradient * Gradient;
		});
	}

	/// <summary>
	/// The texture is built before Offset is refreshed, so CreateHueSlider sees the Offset left by
	/// the last slider change.
	/// </summary>
	public override void UpdateHSV(HSV _hsv)
	{
		mHSV = _hsv;

		CreateSliderTexture();
		Offset = StartRange - SliderValue * Gradient * Gradient;
	}

    /// <summary>
    /// Rounds up, drops to a multiple of ten, then scales by 1/100; for example 57.2 becomes 58,
    /// then 5, then 0.5.
    /// </summary>
    public void UpdateSatVal(float _value)
    {
        float val = (float)(Math.Floor(Math.Ceiling(_value) / 10) / 10);
		SliderValue = val;
    }
	
	/// <summary>
	/// Bands step the HSV value channel in Gradient percent steps from 0, with hue and saturation
	/// fixed, clamped to 0–100.
	/// </summary>
	protected override void CreateValSlider()
	{
		int srcW = (int)Math.Floor(this.Bar.RelativeContentRect.w);
		int srcH = (int)Math.Floor(this.Bar.RelativeContentRect.h);

		StartValue = 0;
		
		uint[] pixels = new uint[srcW * srcH];

        switch (SliderDirection)
        {
            case eGUIDirection.Vertical:
			{
				// Integer division, so the band height is truncated to whole pixels, e.g. 205 / 10
				// gives 20; Sections of zero throws here.
				float stepSize = srcH / Sections;

				for (int i = 0; i < srcH; i++)
				{
					float val = StartValue + (int)Math.Floor(i / stepSize) * Gradient;
					
					if (100 < val)
						val = 100;
					else if (0 > val)
						val = 0;
					
					Colour colour = ColourHelper.HsvToRgb(mHSV.hue, mHSV.saturation / 100, val / 100f);

					// Each pixel packs alpha 255 in the top byte, then blue, green, and red in the
					// low byte; the whole row shares the band colour.
					for(int j = 0; j < srcW; j++)
						pixels[i * srcW + j] = (uint)(255 << 24 | (colour.blue << 16) | (colour.green << 8) | colour.red);
				}
				break;
			}
            case eGUIDirection.Horizontal:
			{
				float stepSize = srcW / Sections;
				
				for(int i = 0; i < srcW; i++)
				{
					float val = StartValue + (int)Math.Floor(i / stepSize) * Gradient;
					
					if (100 < val)
						val = 100;
					else if (0 > val)
						val = 0;
						
					Colour colour = ColourHelper.HsvToRgb(mHSV.hue, mHSV.saturation / 100, val / 100f);
					// Horizontal bars paint column i top to bottom, indexing the row-major array
					// as j * srcW + i.
					for(int j = 0; j < srcH; j++)
						pixels[j * srcW + i] = (uint)(255 << 24 | (colour.blue << 16) | (colour.green << 8) | colour.red);
				}
				break;
			}
        }
		
		ImageRef img = new ImageRef(srcW, srcH, pixels, false);

		// The previous texture is disposed before the new one replaces it.
		SliderTexture?.Dispose();
		SliderTexture = TextureManager.Create(img);
	}

    /// <summary>
    /// Same banding as the value slider, but the stepped channel is saturation, with hue and value
    /// fixed.
    /// </summary>
    protected override void CreateSatSlider()
	{
		int srcW = (int)Math.Floor(this.Bar.RelativeContentRect.w);
		int srcH = (int)Math.Floor(this.Bar.RelativeContentRect.h);
		
		StartValue = 0;

		uint[] pixels = new uint[srcW * srcH];

        switch (SliderDirection)
        {
            case eGUIDirection.Vertical:
			{
				float stepSize = srcH / Sections;

				for (int i = 0; i < srcH; i++)
				{
					float val = StartValue + (int)Math.Floor(i / stepSize) * Gradient;
					
					if (100 < val)
						val = 100;
					else if (0 > val)
						val = 0;
					
					Colour colour = ColourHelper.HsvToRgb(mHSV.hue, val / 100, mHSV.value / 100);

					for(int j = 0; j < srcW; j++)
						pixels[i * srcW + j] = (uint)(255 << 24 | (colour.blue << 16) | (colour.green << 8) | colour.red);
				}
				break;
			}
            case eGUIDirection.Horizontal:
			{
				float stepSize = srcW / Sections;
				
				for(int i = 0; i < srcW; i++)
				{
					float val = StartValue + (int)Math.Floor(i / stepSize) * Gradient;

					if (100 < val)
						val = 100;
					else if (0 > val)
						val = 0;

					Colour colour = ColourHelper.HsvToRgb(mHSV.hue, val / 100, mHSV.value / 100);

					for(int j = 0; j < srcH; j++)
						pixels[j * srcW + i] = (uint)(255 << 24 | (colour.blue << 16) | (colour.green << 8) | colour.red);
				}
				break;
			}
        }

		ImageRef img = new ImageRef(srcW, srcH, pixels, false);

		SliderTexture?.Dispose();
		SliderTexture = TextureManager.Create(img);
	}

	protected override void CreateHueSlider()
	{
		int srcW = (int)Math.Floor(this.Bar.RelativeContentRect.w);
		int srcH = (int)Math.Floor(this.Bar.RelativeContentRect.h);

		// Starts StartRange below the current hue, shifted by Offset; hue bands are not clamped
		// before the conversion.
		StartValue = mHSV.hue - StartRange + Offset;
		uint[] pixels = new uint[srcW * srcH];

        switch (SliderDirection)
        {
            case eGUIDirection.Vertical:
			{
				float stepSize = srcH / Sections;
				
				for(int i = 0; i < srcH; i++) 
				{
					// The colour is converted once per row and reused for every pixel across it.
					Colour colour = ColourHelper.HsvToRgb(StartValue + (int)Math.Floor(i / stepSize) * Gradient, mHSV.saturation / 100, mHSV.value / 100);
					uint pixel = (uint)(255 << 24 | (colour.blue << 16) | (colour.green << 8) | colour.red);
					for(int j = 0; j < srcW; j++)
						pixels[i * srcW + j] = pixel;
				}
				break;
			}
            case eGUIDirection.Horizontal:
			{
				float stepSize = srcW / Sections;
				
				for(int i = 0; i < srcW; i++) 
				{
					Colour colour = ColourHelper.HsvToRgb(StartValue + (int)Math.Floor(i / stepSize) * Gradient, mHSV.saturation / 100, mHSV.value / 100);
					uint pixel = (uint)(255 << 24 | (colour.blue << 16) | (colour.green << 8) | colour.red);
					for(int j = 0; j < srcH; j++)
						pixels[j * srcW + i] = pixel;
				}
				break;
			}
        }

		ImageRef img = new ImageRef(srcW, srcH, pixels, false);

		SliderTexture?.Dispose();
		SliderTexture = TextureManager.Create(img);
	}

	protected override void CreateColourGradientSlider(Colour _colour) //Always gradient R, G or B
	{
		// Despite its name, hsv holds the current colour converted to RGB floats.
		Colour hsv = ColourHelper.HsvToRgb(mHSV.hue, mHSV.saturation / 100, mHSV.value / 100);
		
		int srcW = (int)Math.Floor(this.Bar.RelativeContentRect.w);
		int srcH = (int)Math.Floor(this.Bar.RelativeContentRect.h);
		
		// Each channel starts StartRange/100 below its current level and is clamped to 0–1; for
		// example red 0.8 with StartRange 50 starts at 0.3.
		float redVal = (hsv.redf - StartRange / 100);
		float blueVal = (hsv.bluef - StartRange / 100);
		float greenVal = (hsv.greenf - StartRange / 100);

		if (1 < redVal)
			redVal = 1;
		else if (0 > redVal)
			redVal = 0;

		if (1 < blueVal)
			blueVal = 1;
		else if (0 > blueVal)
			blueVal = 0;

		if (1 < greenVal)
			greenVal = 1;
		else if (0 > greenVal)
			greenVal = 0;

		// StartValue records the start of the channel being drawn; any other _colour leaves it at
		// its previous value.
		if (_colour == Colour.Red)
			StartValue = redVal;

		if (_colour == Colour.Green)
			StartValue = greenVal;

		if (_colour == Colour.Blue)
			StartValue = blueVal;
		
		uint[] pixels = new uint[srcW * srcH];

        switch (SliderDirection)
        {
            case eGUIDirection.Vertical:
			{
				float stepSize = srcH / Sections;
				
				for (int i = 0; i < srcH; i++)
				{
					Colour colour = new Colour(_colour);

					if (_colour == Colour.Red)
					{
						// Band 3 with Gradient 10 adds 0.3, giving 0.6 from a 0.3 start; the other
						// two channels keep the current colour.
						colour.redf = redVal + (int)Math.Floor(i / stepSize) * Gradient / 100f;
						colour.bluef = hsv.bluef;
						colour.greenf = hsv.greenf;
					}
					else if (_colour == Colour.Blue)
					{
						colour.bluef = blueVal + (int)Math.Floor(i / stepSize) * Gradient / 100f;
						colour.redf = hsv.redf;
						colour.greenf = hsv.greenf;
					}
					else if (_colour == Colour.Green)
					{
						colour.greenf = greenVal + (int)Math.Floor(i / stepSize) * Gradient / 100f;
						colour.redf = hsv.redf;
						colour.bluef = hsv.bluef;
					}

					for(int j = 0; j < srcW; j++)
						pixels[i * srcW + j] = (uint)(255 << 24 | (colour.blue << 16) | (colour.green << 8) | colour.red);
				}
				break;
			}
            case eGUIDirection.Horizontal:
			{
				float stepSize = srcW / Sections;
				
				for(int i = 0; i < srcW; i++)
				{
					Colour colour = new Colour(_colour);

					if (_colour == Colour.Red)
					{
						colour.redf = redVal + (int)Math.Floor(i / stepSize) * Gradient / 100f;
						colour.bluef = hsv.bluef;
						colour.greenf = hsv.greenf;
					}
					else if (_colour == Colour.Blue)
					{
						colour.bluef = blueVal + (int)Math.Floor(i / stepSize) * Gradient / 100f;
						colour.redf = hsv.redf;
						colour.greenf = hsv.greenf;
					}
					else if (_colour == Colour.Green)
					{
						colour.greenf = greenVal + (int)Math.Floor(i / stepSize) * Gradient / 100f;
						colour.redf = hsv.redf;
						colour.bluef = hsv.bluef;
					}

					for(int j = 0; j < srcH; j++)
						pixels[j * srcW + i] = (uint)(255 << 24 | (colour.blue << 16) | (colour.green << 8) | colour.red);
				}
				break;
			}
        }
		
		ImageRef img = new ImageRef(srcW, srcH, pixels, false);
		
		SliderTexture?.Dispose();
		SliderTexture = TextureManager.Create(img);
	}

	protected override void CreateAlphaSlider()
	{
		// One Colour is mutated per band, so only its alpha changes along the bar.
		Colour colour = ColourHelper.HsvToRgb(mHSV.hue, mHSV.saturation / 100, mHSV.value / 100);

		int srcW = (int)Math.Floor(this.Bar.RelativeContentRect.w);
		int srcH = (int)Math.Floor(this.Bar.RelativeContentRect.h);
		
		// Alpha starts StartRange/100 below the converted colour's alpha and rises Gradient/100
		// per band, without clamping.
		StartValue = colour.alphaf - StartRange / 100;
		uint[] pixels = new uint[srcW * srcH];

        switch (SliderDirection)
        {
            case eGUIDirection.Vertical:
			{
				float stepSize = srcH / Sections;

				for (int i = 0; i < srcH; i++)
				{
					colour.alphaf = StartValue + (int)Math.Floor(i / stepSize) * Gradient / 100f;

					for(int j = 0; j < srcW; j++)
						pixels[i * srcW + j] = colour.Value;
				}
				break;
			}
            case eGUIDirection.Horizontal:
			{
				float stepSize = srcW / Sections;
				
				for(int i = 0; i < srcW; i++)
				{
					colour.alphaf = StartValue + (int)Math.Floor(i / stepSize) * Gradient / 100f;

					for(int j = 0; j < srcH; j++)
						pixels[j * srcW + i] = colour.Value;
				}
				break;
			}
        }
		
		ImageRef img = new ImageRef(srcW, srcH, pixels, false);
		
		SliderTexture?.Dispose();
		SliderTexture = TextureManager.Create(img);
	}
}
