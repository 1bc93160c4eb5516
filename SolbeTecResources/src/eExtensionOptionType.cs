/*
 * Extension option kinds with explicit values 0 to 6; every member except Label carries a Title
 * attribute.
 */
using SolbeTec.Inspector;

namespace SolbeTec.Resources;

#region Support Structs

public enum eExtensionOptionType
{
	[Title("Boolean (true/false)")]
	Boolean = 0,

	[Title("Numeric Value")]
	Number = 1,

	[Title("String Value")]
	String = 2,

	[Title("File Path")]
	FilePath = 3,

	[Title("Folder Path")]
	FolderPath = 4,
	Label = 5,

	[Title("List (Fixed Options)")]
	List = 6
}

#endregion
