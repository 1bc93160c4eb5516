/*
 * Delegate types for merging two same-typed values into one and for reporting an integer key's
 * enabled flag.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Sequences
{
    public delegate T JoinOp<T>(T a, T b);

    public delegate void SequenceGizmoToggled(int _key, bool _enabled);
}
