/*
 * Base for nslookup output parsing: a subclass cuts out the answer block, then the first dotted
 * four-number sequence in it is returned.
 */
using System.Text.RegularExpressions;

namespace SolbeTec.Core.Utils
{
    public abstract class NsLookupOutputReader : INsLookupOutputReader
    {
        protected abstract string GetAddressesBlockFrom(string nsLookupOutput);

        public string GetIpFrom(string nsLookupOutput)
        {
            return GetFirstIpFrom(GetAddressesBlockFrom(nsLookupOutput));
        }

        private static string GetFirstIpFrom(string addressesBlock)
        {
            // https://stackoverflow.com/questions/5432308/regular-expression-to-match-ip-addresses
            const string ipPattern = @"(\d+\.){3}\d+";
            return Regex.Match(addressesBlock, ipPattern).Value;
        }
    }
}
