/*
 * Downloads an update feed in RSS form, parses each channel item into an RSSItem with its modules,
 * and keeps the item with the highest version in ManualRSSFeed.Current. Download stores the feed
 * in a uniquely named temporary file, UnpackFeed parses it, and the temporary file is then
 * deleted. GetModule reads Current, so it returns null until a Download has completed and parsed
 * successfully. Each RSSModule describes one downloadable file and can check a local copy against
 * its DSA signature using the embedded public key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using SolbeTec.Core.Utils;

namespace SolbeTec.Utils
{
    /// <summary>
    /// Built from an enclosure or module element; it reads the url, length and sparkle-prefixed
    /// signature and version attributes.
    /// </summary>
    public class RSSModule
    {
        public string Name { get; private set; }
        public string Uri { get; private set; }
        public string Signature { get; private set; }
        public long Length { get; private set; }
        public string Version { get; private set; }

        /// <summary>
        /// Key bytes handed to PublicKeyFactory.CreateKey and used as a DSA public key when
        /// verifying downloads.
        /// </summary>
        private byte[] m_dsa_pub = Convert.FromBase64String("MIIDOzCCAi4GByqGSM44BAEwggIhAoIBAQDIMiiZMZfiIdIfHJbPZ6W4j2OwoW9w0daGufLgSszwsO+r9wP780UnjcZU23+pRLVPGRTPdiymSMg9T3levJjgwE89M5/AYwhjbEMirpK4ExpRBDOZK75OJ3fk7vEYrxdmTVPGMhLKIUKtbzYvMXqZtljzbmoV2sS8a34SJGQuokhyt3cllHZkBdWB4+NEo8c+YenrvVB15Rz52ZyrJI4v+IbJ3V7x3A1aAHSkvD3056z5NIuCY3sH+VAUYCwcS8l/7xQipAfvDFc9pAH7mOIgKols+rboLHzraT8k0bKdqtWmmmblSDnUYm+4QNWzC63a+A0Eljw6avE6TF8YqHBZAhUAnMFBiNkrYq0jODPVujrfBVJoWUECggEBAIJLF1VsMx51UzwH7jlieEzgkOzKvEcukG7bI4EC+SHjC/fGbnHFsBIL5kJagBfBB36MgCTYWQSPHgiNuxY1jILfQ1Dq4qNngiGvexxCgYQ7Hy5K+4pCakyaIRwb/AtyKhrgHUsRmaMQU+VtZn7RUse9OBl11w76NEZtZwplofEPp4qI2haWDNz5ZHokznjlajMhZ3kfsZ3ax9T5lQnc37KiMAaAMfGZndky7CScrBZPtJ+pzLQ58WkPpD6kQFmwlJ4M0irBc1gbdB6B8BnKON2RQ0nITAp01NC28S8OlrpUOwMMAV5m5McW5j7av9fNKaEuIahfAQ4F5xATeU9yDA0DggEFAAKCAQA9NRycC2R6tE7X+lG3Itmt1Gv3pn1oqGvIFIAB/dBYK1BuqiRm4Ygb+S8DZgwUiDYpYwbhjQe9nZnTzNRzu1H76c8cRF9QndvA91eyPnpFz7U1EGc4hJ6OFnkhjs9yUBZ8tTm44uX88msOYZrEbJOKt0xHQ3FTfcU8EiQu9WBdYnZYedPwvkg8t1TKU2yzsi8E1QQpnMui8UMa3O4u++8G7RRyJwG/B97PcBCZej7+Okxn5X+xfxED2mOz4Z5EeejUGCg2X3kgDylC6h+D+idYx6nq1vKM0VtVs42MJ3S2qs2ufUGmrsTpPhw5FuoK7WGP7Qv3565+yyFi/3tEVe6u");

        /// <summary>
        /// Each attribute is required; a missing one makes the indexer return null and the
        /// constructor throw, and a non-numeric length throws from long.Parse.
        /// </summary>
        public RSSModule(string _name, XmlNode _node)
        {
            Name = _name;
            Uri = _node.Attributes["url"].InnerText;
            Signature = _node.Attributes["sparkle:dsaSignature"].InnerText;
            Version = _node.Attributes["sparkle:version"].InnerText;
            Length = long.Parse(_node.Attributes["length"].InnerText);
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, e.g. {0x0F, 0xA0} becomes "0fa0"; used only
        /// for the failure log.
        /// </summary>
        private string ByteArrayToHex(byte[] _hash)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in _hash)
            {
                builder.AppendFormat("{0:x2}", b);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns false on a mismatch and also on any error, such as a missing file or bad base64,
        /// which is logged as critical instead of thrown.
        /// </summary>
        public bool VerifySignature(string _filename)
        {
            try
            {
                using (FileStream fs = File.OpenRead(_filename))
                {
                    SHA1 SHA1 = SHA1.Create();
                    fs.Seek(0, SeekOrigin.Begin);
                    // The file's SHA-1 digest is what gets fed to the signer, and SHA1withDSA
                    // hashes its input again, so the signature is checked against the SHA-1 of
                    // this digest, not of the raw file.
                    byte[] sha1 = SHA1.ComputeHash(fs);
                    ISigner verifier = SignerUtilities.GetSigner("SHA1withDSA");
                    DsaKeyParameters pubKey = PublicKeyFactory.CreateKey(m_dsa_pub) as DsaKeyParameters;
                    byte[] signature = Convert.FromBase64String(Signature);
                    verifier.Init(false, pubKey);
                    verifier.BlockUpdate(sha1, 0, sha1.Length);
                    bool res = verifier.VerifySignature(signature);
                    // Mismatch details are written only when HttpUtil logging is switched on.
                    if ((!res) && HttpUtil.ms_logging)
                    {
                        Log.WriteLine(eLog.Developer, "FAIL - verifying file {0} does NOT match signature {1} calculated {2}", _filename, ByteArrayToHex(signature), ByteArrayToHex(sha1));
                    }
                    return res;
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Error verifying file signature '" + _filename + "' - " + e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// One feed item; Version stays null unless the title starts with "Version ".
    /// </summary>
    public class RSSItem
    {
        public Version Version { get; private set; }
        public DateTime PublicationDate { get; private set; }
        public string ReleaseNotesURI { get; private set; }
        public bool Installed { get; private set; }
        public string InstallFolder { get; private set; }
        public Dictionary<string, RSSModule> Modules { get; private set; }
        public string FeedURI { get; private set; }

        public RSSItem(XmlNode _node, string _feedURI)
        {
            XmlNode title = _node["title"];
            if (title != null && title.InnerText.StartsWith("Version "))
            {
                string[] versionparts = title.InnerText.Substring(8).Split('.');
                int major = versionparts.Length >= 1 ? Convert.ToInt32(versionparts[0]) : 0;
                int minor = versionparts.Length >= 2 ? Convert.ToInt32(versionparts[1]) : 0;
                int build = versionparts.Length >= 3 ? Convert.ToInt32(versionparts[2]) : 0;
                int revision = versionparts.Length >= 4 ? Convert.ToInt32(versionparts[3]) : 0;
                Version = new Version(major, minor, build, revision);
            }
            XmlNode publicationDate = _node["pubDate"];
            if (publicationDate != null)
            {
                // If parsing fails, TryParse sets pubDate to DateTime.MinValue, so an unreadable
                // date is stored as that value rather than rejected.
                DateTime pubDate = new DateTime();
                DateTime.TryParse(publicationDate.InnerText, out pubDate);
                PublicationDate = pubDate;
            }
            XmlNode releaseNotes = _node["sparkle:releaseNotesLink"];
            // The release notes element is required; without it releaseNotes is null and
            // construction throws.
            ReleaseNotesURI = releaseNotes.InnerText;

            Modules = new Dictionary<string, RSSModule>();
            var enclosure = _node.SelectSingleNode("enclosure");
            // The enclosure itself is stored under the key "base", and its child module elements
            // follow under their name attributes; Dictionary.Add throws on a duplicate name,
            // including a module named "base".
            Modules.Add("base", new RSSModule("base", enclosure));
            XmlNodeList modules = enclosure.SelectNodes("module");
            foreach (XmlNode _mnode in modules)
            {
                string name = _mnode.Attributes["name"].InnerText;
                Modules.Add(name, new RSSModule(name, _mnode));
            }

            FeedURI = _feedURI;
        }

    }

    /// <summary>
    /// Current is replaced only by a Download that succeeds all the way through parsing.
    /// </summary>
    public static class ManualRSSFeed
    {
        public static RSSItem Current { get; private set; }

        public static string GetCountryCode(string _language)
        {
            return Language.GetLanguageCode(_language);
        }

        /// <summary>
        /// Returns null when no feed is loaded or no module has that key.
        /// </summary>
        public static RSSModule GetModule(string _countryCode)
        {
            RSSModule result = null;
            if (Current != null)
            {
                if (Current.Modules.TryGetValue(_countryCode, out RSSModule module))
                {
                    result = module;
                }
            }
            return result;
        }

        /// <summary>
        /// Items are built in document order; an exception from any RSSItem constructor aborts the
        /// whole parse.
        /// </summary>
        private static List<RSSItem> UnpackFeed(string _filename, string _feedURI)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;	// Make sure that there are no event handlers attached.
            XmlDocument doc = new XmlDocument();
            // FileShare.None opens the file exclusively, so another process writing the same
            // temporary file makes this open fail.
            using (FileStream stream = File.Open(_filename, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                XmlReader reader = XmlReader.Create(stream, settings);

                doc.XmlResolver = null;
                doc.Load(reader);
            }
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("sparkle", "http://www.andymatuschak.org/xml-namespaces/sparkle");

            List<RSSItem> result = new List<RSSItem>();
            XmlNodeList items = doc.SelectNodes("/rss/channel/item");
            foreach (XmlNode node in items)
            {
                RSSItem r = new RSSItem(node, _feedURI);
                result.Add(r);
            }

            return result;
        }

        /// <summary>
        /// Being async void, callers cannot await it or see its exceptions; all errors are caught
        /// and logged here.
        /// </summary>
        public static async void Download(string _url)
        {
            string tempFileName = null;
            try
            {
                Uri urlPath = new Uri(_url);
                // prepend a random string to the filename we use to store the update in so that several runs of the studio don't trash each downloaded content
                string tempPrefix = System.Guid.NewGuid().ToString().Substring(0, 8);
                // The name is the first eight characters of a new GUID plus the URL's file name,
                // e.g. "a1b2c3d4appcast.xml", placed in the expanded runtime location.
                tempFileName = Path.Combine(MacroExpansion.Expand("${runtimeLocation}"), tempPrefix + Path.GetFileName(urlPath.GetComponents(UriComponents.Path, UriFormat.SafeUnescaped)));
                File.Delete(tempFileName);
                if (await HttpUtil.DownloadFile(_url, tempFileName, (_amount, _progress, _state) => { }))
                {
                    // OrderByDescending on Version followed by First picks the newest item; an
                    // empty feed makes First throw, which is logged, and Current keeps its
                    // previous value.
                    Current = UnpackFeed(tempFileName, _url).OrderByDescending(x => x.Version).First();
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(eLog.Critical, "ManualRSSFeed.Download exception: {0}", ex.ToString());
            }
            // Runs after both success and failure so the temporary feed file is removed; a failed
            // delete is ignored.
            if (tempFileName != null)
            {
                try
                {
                    File.Delete(tempFileName);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
