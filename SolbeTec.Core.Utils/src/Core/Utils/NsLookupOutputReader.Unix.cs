/*
 * Skips the first blank-line-separated block of Unix nslookup output, which describes the server,
 * and returns the second, or an empty string when there is none.
 */
namespace SolbeTec.Core.Utils
{
    public sealed class NsLookupOutputReaderUnix : NsLookupOutputReader
    {
        protected override string GetAddressesBlockFrom(string nsLookupOutput)
        {
            string[] blocks = nsLookupOutput.Split(new[] { "\n\n" }, System.StringSplitOptions.None);
            return blocks.Length < 2 ? "" : blocks[1];
        }
    }
}
