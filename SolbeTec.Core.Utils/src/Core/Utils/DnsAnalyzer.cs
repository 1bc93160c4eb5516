/*
 * Resolves a URL's host through the injected finder and, on success, exposes the URL rewritten
 * with the IP in place of the host.
 */
using System;

namespace SolbeTec.Core.Utils
{
    public sealed class DnsAnalyzer : IDnsAnalyzer
    {
        private readonly IDnsIpFinder dnsIpFinder;
        

        public string UriWithIp { get; private set; }
        public string Host { get; private set; }
        public bool Succeed { get; private set; }
        public bool UsedFallbackDns { get; private set; }


        public DnsAnalyzer(IDnsIpFinder dnsIpFinder)
        {
            this.dnsIpFinder = dnsIpFinder;
        }


        public void Analyze(string url)
        {
            var uri = new Uri(url);
            string host = uri.Host;
            
            string ip = dnsIpFinder.FindIp(host);
            
            Succeed = !string.IsNullOrEmpty(ip);
            UsedFallbackDns = dnsIpFinder.UsedFallbackDns;
            // On failure Host and UriWithIp keep whatever an earlier call left in them.
            if (!Succeed)
            {
                return;
            }
            
            Host = host;
            UriWithIp = url.Replace(Host, ip);
        }
    }
}
