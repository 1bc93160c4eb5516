/*
 * Returns Windows nslookup output from the first case-sensitive "Addresses" onward, so server
 * lines before it are skipped; without that word the result is empty.
 */
using System;

namespace SolbeTec.Core.Utils
{
    public sealed class NsLookupOutputReaderWindows : NsLookupOutputReader
    {
        protected override string GetAddressesBlockFrom(string nsLookupOutput)
        {
            int addressBlocksStart = nsLookupOutput.IndexOf("Addresses", StringComparison.Ordinal);
            return addressBlocksStart == -1 ? "" : nsLookupOutput.Substring(addressBlocksStart);
        }
    }
}
