/*
 * Adds no members, passing the loaded path unchanged to the AsyncLoadCompletion base constructor.
 */
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec
{
    public class CachedTextureManagerAsyncLoadCompletion : AsyncLoadCompletion
    {
        public CachedTextureManagerAsyncLoadCompletion( string pathLoaded )
            : base( pathLoaded )
        {
        }
    }
}
