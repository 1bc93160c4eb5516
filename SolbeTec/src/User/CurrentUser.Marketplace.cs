using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.User.Marketplace;

namespace SolbeTec.User
{
    public delegate void MarketplaceManifestLoading(bool _loading);
    public delegate void MarketplaceManifestUpdated(int _requestId);

    /// <summary>
    /// The signed-in user's marketplace data: the store manifest (the assets they own) and their
    /// publisher accounts and packages. Each is asked of the marketplace API (${marketplaceAPIURI})
    /// with the user's session; a refused or failed call leaves the cached data as it was, and the
    /// callbacks get null. Answers come back on the UI thread (after a layout pass).
    /// </summary>
    public partial class CurrentUser
    {
        private readonly object m_marketplaceLock = new object();
        private MarketplaceManifestData m_manifest;
        private List<PublisherAccountItem> m_publisherAccounts;
        private List<PublisherPackageItem> m_publisherPackages;
        private int m_manifestRequestId;

        private WeakEventStruct<MarketplaceManifestLoading> m_onMarketplaceManifestLoading = new WeakEventStruct<MarketplaceManifestLoading>();
        private WeakEventStruct<MarketplaceManifestUpdated> m_onMarketplaceManifestUpdated = new WeakEventStruct<MarketplaceManifestUpdated>();

        public ref WeakEventStruct<MarketplaceManifestLoading> OnMarketplaceManifestLoading => ref m_onMarketplaceManifestLoading;
        public ref WeakEventStruct<MarketplaceManifestUpdated> OnMarketplaceManifestUpdated => ref m_onMarketplaceManifestUpdated;

        /// <summary>True while a manifest request is under way.</summary>
        public bool ManifestLoading { get; private set; }

        /// <summary>The user as a publisher; null until a publisher account list with an account came back.</summary>
        public Publisher Publisher { get; private set; }

        /// <summary>
        /// Asks for the user's manifest again. OnMarketplaceManifestLoading gets true, then false
        /// when the answer is in; OnMarketplaceManifestUpdated gets the request's id when the
        /// manifest was replaced.
        /// </summary>
        public void UpdateMarketplaceManifest()
        {
            int requestId;
            lock (m_marketplaceLock)
            {
                if (ManifestLoading)
                    return;
                ManifestLoading = true;
                requestId = ++m_manifestRequestId;
            }
            m_onMarketplaceManifestLoading.Throw(true);

            CallMarketplace("${marketplaceAPIURI}/manifest", _payload =>
            {
                bool updated = false;
                if (_payload != null)
                {
                    MarketplaceManifestData manifest = ParseJson<MarketplaceManifestData>(_payload);
                    if (manifest?.ExtensionsList != null)
                    {
                        manifest.Extensions = new Dictionary<string, MarketplaceExtension>();
                        foreach (MarketplaceExtension ext in manifest.ExtensionsList.Where(_e => _e?.PackageName != null))
                            manifest.Extensions[ext.PackageName] = ext;
                        lock (m_marketplaceLock)
                            m_manifest = manifest;
                        updated = true;
                    }
                }
                ManifestLoading = false;
                m_onMarketplaceManifestLoading.Throw(false);
                if (updated)
                    m_onMarketplaceManifestUpdated.Throw(requestId);
            });
        }

        /// <summary>The assets of the last manifest (none before one came back).</summary>
        public IEnumerable<MarketplaceExtension> GetMarketplaceExtensions()
        {
            lock (m_marketplaceLock)
                return m_manifest?.Extensions?.Values.ToList() ?? new List<MarketplaceExtension>();
        }

        /// <summary>
        /// Gives _onFound the asset with this package name from the manifest, asking for the
        /// manifest again when it is not in it; null when the user does not own it.
        /// </summary>
        public void FindMarketplaceExtension(string _packageName, Action<MarketplaceExtension> _onFound)
        {
            MarketplaceExtension Find()
            {
                lock (m_marketplaceLock)
                {
                    MarketplaceExtension ext = null;
                    if (_packageName != null)
                        m_manifest?.Extensions?.TryGetValue(_packageName, out ext);
                    return ext;
                }
            }

            MarketplaceExtension found = Find();
            if (found != null || ManifestLoading)
            {
                _onFound?.Invoke(found);
                return;
            }
            MarketplaceManifestUpdated onUpdated = null;
            MarketplaceManifestLoading onLoading = null;
            onLoading = _loading =>
            {
                if (_loading)
                    return;
                m_onMarketplaceManifestLoading.Remove(onLoading);
                _onFound?.Invoke(Find());
            };
            m_onMarketplaceManifestLoading.DoEveryTime(onLoading);
            UpdateMarketplaceManifest();
        }

        public List<PublisherAccountItem> GetCurrentPublisherAccountsList()
        {
            lock (m_marketplaceLock)
                return m_publisherAccounts;
        }

        /// <summary>Asks for the user's publisher accounts; _onResult gets them, or null when refused.</summary>
        public void UpdatePublisherAccountsList(Action<List<PublisherAccountItem>> _onResult)
        {
            CallMarketplace("${marketplaceAPIURI}/publisher/v1/accounts", _payload =>
            {
                List<PublisherAccountItem> accounts = _payload == null ? null : ParseJson<List<PublisherAccountItem>>(_payload);
                if (accounts != null)
                {
                    lock (m_marketplaceLock)
                        m_publisherAccounts = accounts;
                    Publisher = accounts.Count > 0 ? new Publisher(accounts) : null;
                }
                _onResult?.Invoke(accounts);
            });
        }

        public List<PublisherPackageItem> GetCurrentPublisherPackageList()
        {
            lock (m_marketplaceLock)
                return m_publisherPackages;
        }

        /// <summary>Asks for the packages of the user's publisher accounts; _onResult gets them, or null when refused.</summary>
        public void UpdatePublisherPackageList(Action<List<PublisherPackageItem>> _onResult)
        {
            CallMarketplace("${marketplaceAPIURI}/publisher/v1/packages", _payload =>
            {
                List<PublisherPackageItem> packages = _payload == null ? null : ParseJson<List<PublisherPackageItem>>(_payload);
                if (packages != null)
                {
                    lock (m_marketplaceLock)
                        m_publisherPackages = packages;
                }
                _onResult?.Invoke(packages);
            });
        }

        /// <summary>
        /// GETs the url with the user's session; _onAnswer gets the body of a successful answer, or
        /// null (refused, failed, offline, or no session), on the UI thread.
        /// </summary>
        private void CallMarketplace(string _url, Action<string> _onAnswer)
        {
            void Answer(string _payload) => WindowManager.OnPostLayout.DoOnce(() => _onAnswer(_payload));

            _ = Task.Run(async () =>
            {
                HttpCallResult result = await HttpUtil.HttpCall(_url + "?s=" + Uri.EscapeDataString(SessionToken ?? string.Empty), true).ConfigureAwait(false);
                if (!result.Successful)
                    Log.WriteLine(eLog.Default, "Marketplace: {0} refused ({1}): {2}", _url, result.Code, result.Payload);
                Answer(result.Successful ? result.Payload : null);
            });
        }

        private static T ParseJson<T>(string _json) where T : class
        {
            try
            {
                JToken token = JToken.Parse(_json);
                // the API wraps its answers in "data"
                if (token is JObject obj && obj["data"] != null && typeof(T) != typeof(MarketplaceManifestData))
                    token = obj["data"];
                return token.ToObject<T>(JsonSerializer.Create(new JsonSerializerSettings { ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor }));
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Default, "Marketplace: answer not understood: {0}", e.Message);
                return null;
            }
        }
    }
}
