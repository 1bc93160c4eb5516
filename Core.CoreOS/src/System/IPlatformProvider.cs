/*
 * Reports the host OS type code, version string and names.
 */
namespace Core.CoreOS.System
{
    public interface IPlatformProvider
    {
        int OSType { get; }
        string OSVersionNumber { get; }
        string OSTypeName { get; }
        string OSTypeFullName { get; }
    }
}
