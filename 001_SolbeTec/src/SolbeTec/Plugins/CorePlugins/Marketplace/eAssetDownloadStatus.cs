/*
 * States of an asset download; Complete, the first member, is the zero default.
 */
namespace SolbeTec.Plugins.CorePlugins.Marketplace;

internal enum eAssetDownloadStatus
{
	Complete,
	Downloading,
	Cancelled,
	Failed,
}
