using System;
using System.Collections.Generic;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.SourceControlGit.Preferences
{
    /// <summary>
    /// Dictionary based lookup to a UserPass/SSHKeyPair data structure
    /// Supports detecting the URL as is, and then the dns component of the URL.
    /// When reading or writing to the dictionary, assume that the url is the full url for the repository
    /// for both https://some/url#commit and git@github.com:ghost/url#commit
    /// and both will resolve as valid urls
    /// 
    /// If the requested url isnt found, just reduce the url to the DNS component... so
    /// https://github.com/repo...pass will try for https://github.com
    /// git@github.com:ghost/url#commit will try to find github.com in the dictionary
    /// </summary>
    public static class AuthenticationBook
    {
        /// <summary>
        /// One name/password pair stored against a remote address or host key. The copy constructor
        /// takes the fields over one by one, so editing the copy leaves the stored entry alone.
        /// </summary>
        public class UserPassCheck
        {
            public string Username { get; set; }
            public string Password { get; set; }

            /// <summary>
            /// Fields start empty rather than null, so a new entry compares and hashes without null
            /// checks.
            /// </summary>
            public UserPassCheck()
            {
                Username = string.Empty;
                Password = string.Empty;
            }

            public UserPassCheck(UserPassCheck _rhs)
            {
                Username = _rhs.Username;
                Password = _rhs.Password;
            }
        }

        /// <summary>
        /// SSH key file paths and the passphrase for the private key, stored against a remote
        /// address or host key.
        /// </summary>
        public class SSHCheck
        {
            public string Password { get; set; }
            public string PublicKeyPath { get; set; }
            public string PrivateKeyPath { get; set; }

            public SSHCheck()
            {
                Password = string.Empty;
                PublicKeyPath = string.Empty;
                PrivateKeyPath = string.Empty;
            }

            public SSHCheck(SSHCheck _rhs)
            {
                Password = _rhs.Password;
                PublicKeyPath = _rhs.PublicKeyPath;
                PrivateKeyPath = _rhs.PrivateKeyPath;
            }
        }

        /// <summary>
        /// Keys are either full remote addresses or bare hosts. Lookups try the exact key first, so
        /// a full address entry overrides a host entry.
        /// </summary>
        public static Dictionary<string, UserPassCheck> UserPassDictionary; // <url, password>
        public static Dictionary<string, SSHCheck> SSHDictionary; // <url, password or key>

        static AuthenticationBook()
        {
            UserPassDictionary = new Dictionary<string, UserPassCheck>();
            SSHDictionary = new Dictionary<string, SSHCheck>();
        }

        /// <summary>
        /// Both files are checked and read through callbacks. A dictionary is replaced only when
        /// its file exists, has text and parses. Otherwise the earlier contents stay as they were.
        /// </summary>
        public static void Load()
        {
            string userpass_file = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${user_directory}", "git_userpass_authentications.json")));
            string ssh_file = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${user_directory}", "git_ssh_authentications.json")));

            FileSystem.FileExists(userpass_file, delegate(object _result, object _userData)
            {
                if ((global::Core.CoreOS.FileAPI.FileError)_result != global::Core.CoreOS.FileAPI.FileError.OK)
                    return;

                FileSystem.ReadText(userpass_file, delegate(object a, object b)
                {
                    string json_text = a as string;
                    if (null != json_text && false == string.IsNullOrEmpty(json_text))
                    {
                        try
                        {
                            string error;
                            // This replaces the whole dictionary, not merges into it, so entries
                            // added before the file is read are dropped.
                            UserPassDictionary = JsonHelper.Deserialize<Dictionary<string, UserPassCheck>>(json_text, out error);
                        }
                        catch (Exception e)
                        {
                            System.Console.WriteLine("Error loading userpass authentication file - " + e.Message);
                        }
                    }
                });
            });

            FileSystem.FileExists(ssh_file, delegate(object _result, object _userData)
            {
                if ((global::Core.CoreOS.FileAPI.FileError)_result != global::Core.CoreOS.FileAPI.FileError.OK)
                    return;

                FileSystem.ReadText(ssh_file, delegate(object a, object b)
                {
                    string json_text = a as string;
                    if (null != json_text && false == string.IsNullOrEmpty(json_text))
                    {
                        try
                        {
                            string error;
                            SSHDictionary = JsonHelper.Deserialize<Dictionary<string, SSHCheck>>(json_text, out error);
                        }
                        catch (Exception e)
                        {
                            System.Console.WriteLine("Error loading ssh keypair authentication file - " + e.Message);
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Each write is waited on, so both files are on disk when this returns. The SSH file is
        /// written first. If serialization gives no text, that file is left untouched.
        /// </summary>
        public static void Save()
        {
            string userpass_file = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${user_directory}", "git_userpass_authentications.json")));
            string ssh_file = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${user_directory}", "git_ssh_authentications.json")));

            string serialized_text = null;
            serialized_text = JsonHelper.Serialize(SSHDictionary);
            if (null != serialized_text && false == string.IsNullOrEmpty(serialized_text))
            {
                FileSystem.WriteText(ssh_file, serialized_text, eFileMode.Create).wait();
            }

            serialized_text = JsonHelper.Serialize(UserPassDictionary);
            if (null != serialized_text && false == string.IsNullOrEmpty(serialized_text))
            {
                FileSystem.WriteText(userpass_file, serialized_text, eFileMode.Create).wait();
            }
        }

        /// <summary>
        /// Tries the exact address. If that fails, tries the bare host, then protocol plus host.
        /// Recursion stops once GetDomain returns its input unchanged, which happens for a bare
        /// host, or once protocol plus host equals the input.
        /// </summary>
        public static UserPassCheck GetUserPass(string _url)
        {
            UserPassCheck upass = null;

            //DNS is defined as the <domain>:<port>/<path>
            // the urls at this point should start with <protocol><DNS>:<port>/<path>
            // ex. https://github.com:80/code -> DNS = github.com
            if (false == UserPassDictionary.TryGetValue(_url, out upass))
            {
                string dns = GetDomain(_url);
                // Without this check a bare host would recurse on itself forever.
                if (dns == _url)
                {
                    return null;
                }

                string protocol = GetProtocol(_url);

                // A bare host is tried before protocol plus host. For an "@" style address the
                // protocol is empty, so both lookups use the same key.
                upass = GetUserPass(dns);
                if (null == upass && protocol + dns != _url)
                {
                    upass = GetUserPass(protocol + dns);
                }
            }

            return upass;
        }

        /// <summary>
        /// Same lookup order and stopping rule as GetUserPass, run against the SSH entries.
        /// </summary>
        public static SSHCheck GetSSHKeys(string _url)
        {
            SSHCheck ssh = null;

            //DNS is defined as the <domain>:<port>/<path>
            // the urls at this point should start with <protocol><DNS>:<port>/<path>
            // ex. https://github.com:80/code -> DNS = github.com
            if (false == SSHDictionary.TryGetValue(_url, out ssh))
            {
                string dns = GetDomain(_url);
                if (dns == _url)
                {
                    return null;
                }

                string protocol = GetProtocol(_url);

                ssh = GetSSHKeys(dns);
                if (null == ssh && protocol + dns != _url)
                {
                    ssh = GetSSHKeys(protocol + dns);
                }
            }

            return ssh;
        }

        private static string GetDomain(string _url)
        {
            string protocol = GetProtocol(_url);

            // With no "@", IndexOf gives -1, so this keeps the whole string. The sub == _url test
            // below relies on that.
            string sub = _url.Substring(_url.IndexOf("@") + 1);

            if (false == string.IsNullOrEmpty(protocol) && sub == _url)
            {
                int slash = _url.IndexOf("/", protocol.Length);
                // With no slash after the protocol, sub stays the whole address including the
                // protocol. The ":" cut below then leaves only the scheme name.
                if (0 < slash)
                {
                    sub = _url.Substring(protocol.Length, slash - protocol.Length);
                }
            }

            int idx = sub.IndexOf("/");
            // The cut happens only when the slash lies beyond the protocol's length. This stops
            // the "//" of a protocol still in sub from cutting it to the scheme.
            if (protocol.Length < idx)
            {
                sub = sub.Substring(0, idx);
            }

            // pull off the port, since git sometimes gives out the port as ":<path>" on remote paths
            //   e.g. git@github.com:ghost:file.git
            idx = sub.IndexOf(":");
            // This also removes a real port, e.g. "github.com:80" becomes "github.com".
            if (0 < idx)
            {
                sub = sub.Substring(0, idx);
            }

            return sub;
        }

        private static string GetProtocol(string _url)
        {
            int idx = _url.IndexOf("://");
            if (idx > 0)
            {
                return _url.Substring(0, idx) + "://";
            }

            return "";
        }
    }

    public class AuthenticationBookGadget
    {
    }
}
