namespace DalroMex.Feather.GML
{
	/// <summary>
	/// The code completion kinds of the language's built-in items (GMLSpecVariable, GMLSpecConstant,
	/// GMLSpecStructureField), given as the text editor's symbol types they are cast to.
	/// </summary>
	public enum BuiltInGMLTypeCodeCompItemType
	{
		Variable = FendaRen.Config.eSymbolType.eBuiltInVariable,
		Constant = FendaRen.Config.eSymbolType.eConstant,
		Field = FendaRen.Config.eSymbolType.eStructMember,
	}
}
