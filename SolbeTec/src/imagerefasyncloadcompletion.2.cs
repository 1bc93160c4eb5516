/*
 * Adds no members, passing the loaded path unchanged to the AsyncLoadCompletion base constructor.
 */
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec
{
    public class ImageRefAsyncLoadCompletion : AsyncLoadCompletion
    {
        public ImageRefAsyncLoadCompletion( string pathLoaded )
            : base( pathLoaded )
        {
        }
    }
}
