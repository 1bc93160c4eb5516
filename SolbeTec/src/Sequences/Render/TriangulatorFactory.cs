namespace SolbeTec.Sequences.Render
{
	/// <summary>
	/// Hands out the triangulator shapes are triangulated with before they are drawn.
	/// </summary>
	public static class TriangulatorFactory
	{
		public static ITriangulator Create()
		{
			return new Triangulator();
		}
	}
}
