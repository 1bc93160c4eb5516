/*
 * Parameterless callback type with no result, the void form of CommandCall.
 */
namespace SolbeTec.Plugins
{
    public delegate void CommandCall_NoReturn();
}
