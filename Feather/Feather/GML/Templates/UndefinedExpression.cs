namespace DalroMex.Feather.GML.Templates
{
	/// <summary>
	/// The node of a template's `undefined` placeholder. The lint rules visit it and find
	/// nothing to report.
	/// </summary>
	public sealed class UndefinedExpression
	{
	}
}
