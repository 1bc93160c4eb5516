/*
 * Callback types for job progress as a float and for a success flag with optional data.
 */
namespace SolbeTec.Plugins.CorePlugins.MarketplacePackage;

internal delegate void JobProgressCallback( float progressPercent );
internal delegate void JobResultCallback( bool _bSuccess, object _data = null );
