/*
 * Callback that receives a value as object and returns a bool.
 */
namespace SolbeTec.Core.Utils
{
    public delegate bool InterruptEvent(object _returnValue);
}
