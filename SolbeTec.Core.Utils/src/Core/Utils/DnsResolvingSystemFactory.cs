/*
 * Builds the DNS resolving object graph for the current OS: the static Create picks the Windows or
 * Unix subclass, which supplies the matching nslookup output reader and the arguments used to
 * probe for nslookup.
 */
using Core.CoreOS.System;

namespace SolbeTec.Core.Utils
{
    public abstract class DnsResolvingSystemFactory
    {
        protected abstract string nslookupTestArguments { get; }

        protected abstract INsLookupOutputReader CreateOutputReader();

        public static DnsResolver Create()
        {
            DnsResolvingSystemFactory factory = CreateFactory();
            return factory.CreateFacade();
        }

        /// <summary>
        /// Anything not reported as Windows gets the Unix variant.
        /// </summary>
        private static DnsResolvingSystemFactory CreateFactory()
        {
            if (Platform.OSType == Platform.Windows)
            {
                return new DnsResolvingWindowsFactory();
            }
            
            return new DnsResolvingUnixFactory();
        }

        /// <summary>
        /// One DnsAnalyzer instance is handed to both the tester and the resolver, so a test run
        /// overwrites the results the resolver exposes.
        /// </summary>
        private DnsResolver CreateFacade()
        {
            DnsAnalyzer dnsAnalyzer = new DnsAnalyzer(
                new DnsIpFinder(CreateOutputReader()));
            DnsResolvingTester tester = new DnsResolvingTester(
                dnsAnalyzer, nslookupTestArguments);
            return new DnsResolver(dnsAnalyzer, tester);
        }
    }

    public sealed class DnsResolvingWindowsFactory : DnsResolvingSystemFactory
    {
        /// <summary>
        /// Passed to nslookup only to check that it can be launched.
        /// </summary>
        protected override string nslookupTestArguments => "/help";

        protected override INsLookupOutputReader CreateOutputReader()
        {
            return new NsLookupOutputReaderWindows();
        }
    }

    public sealed class DnsResolvingUnixFactory : DnsResolvingSystemFactory
    {
        protected override string nslookupTestArguments => "-version";

        protected override INsLookupOutputReader CreateOutputReader()
        {
            return new NsLookupOutputReaderUnix();
        }
    }
}
