/*
 * Declares an AsyncLoadCompletion subtype that only forwards the loaded path to its base.
 */
using SolbeTec.GUI;

namespace SolbeTec
{
  public class ImageRefAsyncLoadCompletion : AsyncLoadCompletion
  {
    public ImageRefAsyncLoadCompletion( string pathLoaded ) : base( pathLoaded )
    {
    }
  }
}
