/*
 * Declares an AsyncLoadCompletion subtype that only passes the loaded path to its base
 * constructor.
 */
using SolbeTec.GUI;

namespace SolbeTec
{
  public class CachedTextureManagerAsyncLoadCompletion : AsyncLoadCompletion
  {
    public CachedTextureManagerAsyncLoadCompletion( string pathLoaded ) : base( pathLoaded )
    {
    }
  }
}
