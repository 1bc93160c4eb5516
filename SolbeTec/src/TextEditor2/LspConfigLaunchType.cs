/*
 * Lists the launch kinds a language-server configuration can name, numbered 0 to 2.
 */
namespace SolbeTec.TextEditor2;

public enum LspConfigLaunchType
{
	None = 0,
	Plugin = 1,
	Process = 2,
}
