/*
 * Facade, created by Initialize, that keeps the alternative-DNS preferences and forwards analysis
 * and testing to a DnsAnalyzer and a DnsResolvingTester. Other classes reach it through the static
 * Instance, which stays null until Initialize runs.
 */
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Core.Utils
{
    public sealed class DnsResolver
    {
        public const string UseAlternativeDnsSetting = "machine.Runtime Feeds.Use alternative DNS";
        public const string AlternativeDnsIpSetting  = "machine.Runtime Feeds.Alternative DNS Ip";

        private readonly DnsAnalyzer         dnsAnalyzer;
        private readonly DnsResolvingTester  tester;

        public static DnsResolver Instance { get; private set; }


        public DnsResolver(DnsAnalyzer dnsAnalyzer, DnsResolvingTester tester)
        {
            this.dnsAnalyzer    = dnsAnalyzer;
            this.tester         = tester;
        }

        public bool UseAlternativeDns 
        {
            get => PreferencesManager.Get<bool>(UseAlternativeDnsSetting);
            // Setting writes the preference and saves it at once, so the choice persists without a
            // separate save call.
            set
            {
                PreferencesManager.Set(UseAlternativeDnsSetting, value);
                PreferencesManager.Save(true);
            }
        }

        public string AlternativeDnsIp => PreferencesManager.Get<string>(AlternativeDnsIpSetting);


        /// <summary>
        /// These reflect the last Analyze call, including one made inside TestWithCurrentSettings,
        /// because the factory wires both to the same analyzer.
        /// </summary>
        public string UriWithIp => this.dnsAnalyzer.UriWithIp;
        public string Host      => this.dnsAnalyzer.Host;
        public bool   Succeed   => this.dnsAnalyzer.Succeed;

        public void Analyze(string url) => this.dnsAnalyzer.Analyze(url);
        public bool TestWithCurrentSettings() => this.tester.TestWithCurrentSettings();


        public static void Initialize() => DnsResolver.Instance = DnsResolvingSystemFactory.Create();
    }
}
