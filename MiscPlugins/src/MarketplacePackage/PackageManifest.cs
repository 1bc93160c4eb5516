/*
 * Signs and checks a package folder's file list. CreateManifest runs on a worker task: it hashes
 * every file except the manifest, joins the results into "path:hash" lines in ordinal path order,
 * signs that text with the RSA key from the PEM, and saves the list, certificate and signature as
 * XML. VerifyManifest rebuilds the same text from the stored list, checks it against the
 * certificate's public key, and can also re-hash each file. Results go through Done, which queues
 * the callback on the window manager's post-layout pass rather than calling it from the worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
    /// <summary>
    /// The package's manifest (yymanifest.xml), written from its callers: it lists every file of
    /// the package folder with its SHA-256 hash, and is signed with the author's certificate (the
    /// PEM file the certificate preferences make: certificate plus password-encrypted key). The
    /// importer checks the signature, and the hashes when asked.
    /// </summary>
    internal class PackageManifest
    {
        private const string kManifestFile = "yymanifest.xml";

        /// <summary>
        /// Writes the manifest of _dir, signed with the certificate in _certFile, whose key the
        /// password opens.
        /// </summary>
        public void CreateManifest(string _dir, string _certFile, string _password, JobResultCallback _result)
        {
            string dir = MacroExpansion.Expand(_dir);
            Task.Run(() =>
            {
                try
                {
                    // The same PEM text supplies both the certificate and the encrypted key, so
                    // the one file must hold both blocks.
                    string pem = File.ReadAllText(MacroExpansion.Expand(_certFile));
                    using X509Certificate2 certificate = X509Certificate2.CreateFromPem(pem);
                    using RSA key = OpenKey(pem, _password);
                    // A wrong password comes back from OpenKey as a null key, and is reported
                    // under its own error name rather than the generic one below.
                    if (key == null)
                    {
                        Done(_result, false, "Marketplace_Package_CertPasswordError");
                        return;
                    }

                    List<(string path, string hash)> files = HashFiles(dir);
                    // The signature covers only the path:hash text, not the XML. Verification
                    // depends on rebuilding exactly this string, so SignedText, the ordering and
                    // the separators must match on both sides.
                    byte[] signature = key.SignData(Encoding.UTF8.GetBytes(SignedText(files)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    // The certificate is exported in its public Cert form, so the saved file
                    // carries no private key.
                    var xml = new XElement("manifest",
                        new XElement("files", files.Select(_f => new XElement("file", new XAttribute("path", _f.path), new XAttribute("hash", _f.hash)))),
                        new XElement("certificate", Convert.ToBase64String(certificate.Export(X509ContentType.Cert))),
                        new XElement("signature", Convert.ToBase64String(signature)));
                    // The manifest is written inside the folder it describes, which is why
                    // HashFiles skips a file of this name.
                    xml.Save(Path.Combine(dir, kManifestFile));
                    Done(_result, true, null);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Default, "Package manifest not written: {0}", e.Message);
                    Done(_result, false, new ErrorResult("Marketplace_Package_GenericError", e.Message));
                }
            });
        }

        /// <summary>
        /// Checks the manifest _name in _dir: its signature always, and (when _verifyHashes) that
        /// every file it lists is there with the same hash. _progress gets 0 to 100. A package
        /// without a manifest is unsigned, and passes.
        /// </summary>
        public void VerifyManifest(string _name, string _dir, bool _verifyHashes, JobResultCallback _result, JobProgressCallback _progress)
        {
            string dir = MacroExpansion.Expand(_dir);
            Task.Run(() =>
            {
                bool ok = false;
                try
                {
                    // an unsigned package (a local one made without signing) has no manifest
                    if (!File.Exists(Path.Combine(dir, _name)))
                    {
                        Log.WriteLine(eLog.Default, "Package has no manifest (unsigned): {0}", dir);
                        Done(_result, true, null);
                        return;
                    }
                    XElement xml = XElement.Load(Path.Combine(dir, _name));
                    // Entries are read in stored order; the signature covers their sequence, so
                    // reordering them makes verification fail.
                    var files = xml.Element("files").Elements("file").Select(_f => ((string)_f.Attribute("path"), (string)_f.Attribute("hash"))).ToList();
                    using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)xml.Element("certificate")));
                    using RSA key = certificate.GetRSAPublicKey();
                    // A certificate with no RSA public key gives ok = false instead of an
                    // exception.
                    ok = key != null && key.VerifyData(Encoding.UTF8.GetBytes(SignedText(files)), Convert.FromBase64String((string)xml.Element("signature")), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    if (ok && _verifyHashes)
                    {
                        // The loop stops at the first missing or changed file. Progress is
                        // reported after each file, so with 4 files it reports 25, 50, 75, 100,
                        // and a failure on the second file stops at 50.
                        for (int i = 0; i < files.Count && ok; i++)
                        {
                            string file = Path.Combine(dir, files[i].Item1);
                            ok = File.Exists(file) && Hash(file) == files[i].Item2;
                            Progress(_progress, (i + 1) * 100f / files.Count);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Default, "Package manifest not verified: {0}", e.Message);
                    ok = false;
                }
                if (!ok)
                    Log.WriteLine(eLog.Default, "Package manifest check failed: {0}", dir);
                Done(_result, ok, null);
            });
        }

        private static RSA OpenKey(string _pem, string _password)
        {
            RSA rsa = RSA.Create();
            try
            {
                // A null password is treated as empty. ImportFromEncryptedPem throws on a wrong
                // password or a PEM without an encrypted key, and that becomes a null return.
                rsa.ImportFromEncryptedPem(_pem, _password ?? string.Empty);
                return rsa;
            }
            catch (Exception)
            {
                // Disposed here because the caller receives null and has nothing to dispose.
                rsa.Dispose();
                return null;
            }
        }

        private static List<(string path, string hash)> HashFiles(string _dir)
        {
            // Paths are made relative with forward slashes, so sub\a.png becomes sub/a.png.
            // Ordinal ordering puts "B.txt" before "a.txt" under any culture. Only a top-level
            // manifest is skipped, in any letter case.
            return Directory.GetFiles(_dir, "*", SearchOption.AllDirectories)
                .Select(_f => Path.GetRelativePath(_dir, _f).Replace('\\', '/'))
                .Where(_f => !_f.Equals(kManifestFile, StringComparison.OrdinalIgnoreCase))
                .OrderBy(_f => _f, StringComparer.Ordinal)
                .Select(_f => (_f, Hash(Path.Combine(_dir, _f))))
                .ToList();
        }

        private static string SignedText(IEnumerable<(string path, string hash)> _files)
        {
            return string.Concat(_files.Select(_f => _f.path + ":" + _f.hash + "\n"));
        }

        private static string Hash(string _file)
        {
            using FileStream stream = File.OpenRead(_file);
            // Gives 64 upper-case hex characters; VerifyManifest compares hashes as exact strings,
            // so the case matters.
            return Convert.ToHexString(SHA256.HashData(stream));
        }

        private static void Done(JobResultCallback _result, bool _success, object _data)
        {
            // Defers the callback to the next post-layout pass, so it runs from the window
            // manager's loop and not on the task thread.
            GUI.WindowManager.OnPostLayout.DoOnce(() => _result(_success, _data));
        }

        private static void Progress(JobProgressCallback _progress, float _percent)
        {
            // A null progress callback is allowed and is skipped.
            if (_progress != null)
                GUI.WindowManager.OnPostLayout.DoOnce(() => _progress(_percent));
        }
    }

    /// <summary>The marketplace API's error answer (JSON:API): its errors, each with a detail.</summary>
    internal class ErrorResponse
    {
        public class Error
        {
            public string status { get; set; }
            public string title { get; set; }
            public string detail { get; set; }
        }

        public Error[] errors { get; set; }
    }
}
