/*
 * Template project contract: icon and image paths come through SSDownloadCache result callbacks
 * and are also exposed as properties, alongside display text, difficulty, id, position and
 * local-file access.
 */
namespace SolbeTec.Plugins.CorePlugins.StartScreen;

internal interface ITemplateProject
{
	void GetIconFilePath( SSDownloadCache.GetFileResult _result );
	void GetImageFilePath( SSDownloadCache.GetFileResult _result );
	string IconFilePath { get; }
	string ImageFilePath { get; }
	string DisplayName { get; }
	string DescriptionUnicode { get; }
	string Difficulty { get; }
	string GetLocalFilePath();
	bool HasLocalFile { get; }
	string Id { get; }
	int Position { get; }
}
