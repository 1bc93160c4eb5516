/*
 * Parameterless callback type that returns an untyped object result.
 */
namespace SolbeTec.Plugins
{
    public delegate object CommandCall();
}
