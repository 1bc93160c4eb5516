/*
 * Byte-sized tutorial states, numbered 0 for Owned through 5 for NotOwned in declaration order.
 */
namespace SolbeTec.User.Marketplace
{
    public enum eTutorialState : byte
    {
        Owned,
        Installed,
        Downloading,
        InProgress,
        Completed,
        NotOwned
    }
}
