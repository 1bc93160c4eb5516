/*
 * Contract for types that expose one parameterless method, UpdateInvokableProcess, and nothing
 * else.
 */
namespace SolbeTec.Sequences.Extensions
{
    public interface IInvokableProcess
    {
        void UpdateInvokableProcess();
    }
}
