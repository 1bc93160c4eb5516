// Stand-in for FNA3D (the renderer): the enums its calls take that 004's FNA3D_structs.cs does not hold.
namespace FNA3D
{
	public enum Blend
	{
		One,
		Zero,
		SourceColor,
		InverseSourceColor,
		SourceAlpha,
		InverseSourceAlpha,
		DestinationColor,
		InverseDestinationColor,
		DestinationAlpha,
		InverseDestinationAlpha,
		BlendFactor,
		InverseBlendFactor,
		SourceAlphaSaturation
	}

	public enum CompareFunction
	{
		Always,
		Never,
		Less,
		LessEqual,
		Equal,
		GreaterEqual,
		Greater,
		NotEqual
	}

	public enum StencilOperation
	{
		Keep,
		Zero,
		Replace,
		Increment,
		Decrement,
		IncrementSaturation,
		DecrementSaturation,
		Invert
	}

	public enum SurfaceFormat
	{
		Color,
		ColorBgraEXT = 20
	}
}
