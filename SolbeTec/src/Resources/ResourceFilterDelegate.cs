/*
 * Predicate type that returns a bool for each ResourceBase it is given.
 */
namespace SolbeTec.Resources
{
    public delegate bool ResourceFilterDelegate(ResourceBase _res);
}
