/*
 * Runs nslookup against the configured alternative DNS server, pulls the first IP from its output
 * through the platform reader, and records whether the answer seems to have come from a system DNS
 * server instead. DnsResolver.Initialize must have run first, since the server address is read
 * from DnsResolver.Instance.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace SolbeTec.Core.Utils
{
    public sealed class DnsIpFinder : IDnsIpFinder
    {
        private readonly INsLookupOutputReader outputReader;
        

        public bool UsedFallbackDns { get; private set; }


        public DnsIpFinder(INsLookupOutputReader outputReader)
        {
            this.outputReader = outputReader;
        }


        public string FindIp(string domainName)
        {
            string alternativeDnsIp = DnsResolver.Instance.AlternativeDnsIp;

            // Reset here so a flag from the previous lookup does not carry over into this one.
            UsedFallbackDns = false;

            StringBuilder outputHook = new StringBuilder();
            var process = new CmdProcess("nslookup", domainName + " " + alternativeDnsIp,
                outputStream: eOutputStream.None, showCommandPrompt: true, outputHookStdOut: outputHook);
            int result = process.Run();
            // A nonzero exit yields an empty string, which callers treat as a failed lookup.
            if (result != 0)
            {
                return "";
            }

            string output = outputHook.ToString();
            // Any exception while comparing the output against the interfaces' DNS servers marks
            // the lookup as fallback.
            try
            {
                UsedFallbackDns = CheckIfUsedDefaultDnsInsteadOfRequired(output, alternativeDnsIp);
            }
            catch
            {
                // silence
                UsedFallbackDns = true;
            }
            
            return outputReader.GetIpFrom(output);
        }

        private bool CheckIfUsedDefaultDnsInsteadOfRequired(string output, string dnsIp)
        {
            if (string.IsNullOrEmpty(dnsIp))
            {
                return false;
            }

            var dnsAddressList = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(netInterface => netInterface.GetIPProperties().DnsAddresses)
                .Select(ip => ip.ToString())
                .ToList();

            // When the alternative server is also one of the machine's own DNS servers the two
            // cannot be told apart, so no fallback is reported; otherwise any system server
            // address appearing in the output counts as fallback.
            if (dnsAddressList.Contains(dnsIp))
            {
                return false;
            }

            return dnsAddressList.Any(ip => output.Contains(ip));
        }
    }
}
