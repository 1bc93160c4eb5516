/*
 * Checks that the alternative DNS setting works: when it is enabled, confirms nslookup can be
 * started, resolves the first internet-availability site through the analyzer, and passes only if
 * resolution succeeded without falling back to a system DNS server.
 */
using System.Linq;
using System.Text;

namespace SolbeTec.Core.Utils
{
    public sealed class DnsResolvingTester
    {
        private readonly IDnsAnalyzer dnsAnalyzer;
        private readonly string nslookupTestArguments;


        public DnsResolvingTester(IDnsAnalyzer dnsAnalyzer, string nslookupTestArguments)
        {
            this.dnsAnalyzer = dnsAnalyzer;
            this.nslookupTestArguments = nslookupTestArguments;
        }


        public bool TestWithCurrentSettings()
        {
            // With the alternative DNS disabled there is nothing to verify, so the test passes.
            if (!DnsResolver.Instance.UseAlternativeDns)
            {
                return true;
            }

            return PerformTest();
        }

        private bool PerformTest()
        {
            if (!VerifyNsLookupExists())
            {
                return false;
            }

            // The macro expands to a list separated by commas or semicolons; only its first entry
            // is tested.
            string internetAvailableSite = MacroExpansion
                .Expand("${YYInternetAvailabilitySites}")
                .Split(',', ';')
                .FirstOrDefault();
            if (internetAvailableSite == null)
            {
                return true;
            }
            dnsAnalyzer.Analyze(internetAvailableSite);
            return dnsAnalyzer.Succeed && !dnsAnalyzer.UsedFallbackDns;
        }

        private bool VerifyNsLookupExists()
        {
            var cmdProcess = new CmdProcess(
                "nslookup",
                nslookupTestArguments,
                outputStream: eOutputStream.None,
                showCommandPrompt: true,
                outputHookStdOut: new StringBuilder());
            
            int result = cmdProcess.Run();

            // Any non-negative result from Run counts as nslookup being present; the captured
            // output is discarded.
            return result >= 0;
        }
    }
}
