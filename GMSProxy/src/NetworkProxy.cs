using System;
using System.Net;
using System.Text;
using System.IO;
using System.Web;

using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

using System.Collections.Generic;
namespace GMSProxy
{
	public class NetworkProxy : IWebProxy
	{
		private const string salt = "_jhcj!µLK89kjhv;lkjv8734p;oh£";
		private const string proxy_filename = "proxy_settings.json";

		public static NetworkProxy ProxyClass = null; 

		private static object ms_o = new object();

		public  string					domain = null;
		public  string					username = String.Empty;		// not null so we can bind to it in the DLL.
		public  string					password = string.Empty;		// not null so we can bind to it in the DLL.
		public  string[]				bypass = null;
		private Uri 					proxy = null;
		private string					m_ProxyText = null;

		public Uri						DefaultProxy = null;

		public NetworkProxy()
		{
			lock(ms_o)
			{
				// The last instance built replaces ProxyClass. The lock serialises construction,
				// but not later reads or writes of the fields.
				NetworkProxy.ProxyClass = this;	//- this is an ugly, almost Singleton hack so we can tie it back to the proxy dialog for things when needed.

				IWebProxy	default_proxy = System.Net.WebRequest.GetSystemWebProxy();
				Uri			PROXY_CHECK_URL = new Uri("http://www.proxycheck.example");

				// The system proxy is queried with a fixed probe URL. If it hands back that same
				// URL, no proxy is configured, and DefaultProxy is cleared below.
				DefaultProxy = default_proxy.GetProxy(PROXY_CHECK_URL);
				if (DefaultProxy != null) 
				{

					//////////////////////////////////////////////////////////////////////////////////////////////////////////////////
					// 
					// Check if the Default proxy is SystemProxy because this will be set when SSL is used and not really correct at all.
					// Really this proxy only gets the proxy setting if we really do use a proxy and this should be Null.
					// 
					// Note: returns String.Empty if the Default Proxy is the Microsoft SystemProxy class.
					//
					//////////////////////////////////////////////////////////////////////////////////////////////////////////////////
					if (DefaultProxy.AbsoluteUri.Contains("www.proxycheck.example") == true)
						DefaultProxy = null;
					else
						Log.WriteLine(eLog.Developer, "Default proxy found : {0} ", DefaultProxy.AbsoluteUri.ToString());	
				}

				LoadProxySettings();
			}
		}

		public string proxy_text
		{
			get
			{
				return m_ProxyText;
			}
			set
			{
				// An unparseable URI clears both the text and the Uri, so saving then writes an
				// empty "proxy" entry.
				m_ProxyText = value;

				if (m_ProxyText != null)
				{
					try
					{
						proxy = new Uri(m_ProxyText);
					}
					catch (Exception)
					{
						// The entered URL wasn't a valid URI so clear it out.
						m_ProxyText = null;
						proxy = null;
					}
				}
				else
				{
					proxy = null;
				}
			}
		}

		ICredentials IWebProxy.Credentials
		{
			get
			{
				// A domain is used only with a user name. If username is null here,
				// NetworkCredential is given a null user together with the domain.
				if (domain != null)
					return new NetworkCredential(username, password, domain);
				else if (username == null)
					return new NetworkCredential();
				else
					return new NetworkCredential(username, password);
			}
			// Assigned credentials are ignored; the credentials always come from the username,
			// password and domain fields.
			set
			{
			}
		}

		public Uri GetProxy(Uri destination)
		{
			if (proxy != null)
				return proxy;

			if (DefaultProxy != null)
				return DefaultProxy;

			return null;
		}

		public bool IsBypassed(Uri host)
		{
			// With no proxy at all, every host is reported as bypassed. Otherwise only an exact,
			// case-sensitive match on Uri.Host bypasses.
			if (proxy == null && DefaultProxy == null)
				return true;

			if (bypass != null)
			{
				foreach (var item in bypass)
				{
					if (host.Host == item)
						return true;
				}
			}

			return false;
		}

		///////////////////////////////////////////////////////////////////////////////////////////////
		//
		// Load Proxy Settings:
		//
		///////////////////////////////////////////////////////////////////////////////////////////////
		public void LoadProxySettings()
		{
			Log.WriteLine(eLog.Developer, "Loading proxy settings");

			bool loaded = false;
			try
			{
				string full_file_path			= FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${system_directory}", proxy_filename)));
				if (File.Exists(full_file_path) == false)
				{
					// With no file yet, the current fields are written out as an empty template.
					// Returning here skips the fallback to the system proxy further down.
					SaveProxySettings();
					return;
				}

				String fileContents = File.ReadAllText(full_file_path);

				Dictionary<string, object> settings= SolbeTec.Core.Utils.FileAPI.JsonHelper.DeserializeObject(fileContents);

				// Find individual keys
				object               ProxyText				= null;
				object               UserName				= null;
				object               PassWord				= null; 
				object               DomainName				= null;
				object               BypassList				= null; 

				settings.TryGetValue("proxy",    out ProxyText);
				settings.TryGetValue("username", out UserName);
				settings.TryGetValue("password", out PassWord);
				settings.TryGetValue("domain",   out DomainName);
				settings.TryGetValue("bypass",   out BypassList);

				// set the internal variables
				proxy_text			= ProxyText   as string;
				username			= UserName    as string;
				password			= PassWord    as string;
				domain				= DomainName  as string;
				string bypass_text	= BypassList  as string;

				if (proxy_text == string.Empty)
					proxy_text = null;

				if (username == String.Empty)
					username = null;

				if (password == string.Empty)
					password = null;

				if (domain == string.Empty)
					domain = null;

				if (bypass_text == string.Empty)
					bypass_text = null;

				// Only a non-empty stored value is decrypted; the empty string was already turned
				// into null above, so an empty password never reaches Decrypt.
				if (password != null)
					password = EncryptionUtil.Decrypt(password, eEncryptionApproach.Password, salt);

				// Entries are split on ',' with no trimming, so "a.com, b.com" yields " b.com" and
				// that host never matches in IsBypassed. A trailing comma adds an empty entry.
				if (bypass_text != null)
					bypass = bypass_text.Split(',');
				loaded = true;
			}
			catch (Exception e)
			{
				// Any failure in reading, parsing or decrypting drops every setting rather than
				// keeping a partial set.
				proxy_text	= null;
				proxy 		= null;
				username	= null;
				password	= null;
				domain		= null;
				bypass		= null;

				Log.WriteLine(eLog.Critical, "Proxy settings error: " + e.Message.ToString());
				if (e.InnerException != null)
					Log.WriteLine(eLog.Critical, e.InnerException.ToString());
			}

			// A failed or empty "proxy" entry falls back to the system proxy found in the
			// constructor, so GetProxy and IsBypassed see the same address either way.
			if (proxy == null)
				proxy = DefaultProxy;

			if (proxy == null)
				Log.WriteLine(eLog.Developer, "Proxy set: NONE");
			else
				Log.WriteLine(eLog.Developer, "Proxy set: {0}", proxy.ToString());

			// The file is rewritten after every successful load so a missing key or a bad proxy URL
			// is normalised on disk. The password is encrypted again from the decrypted value. A
			// file that failed to load is left as it is, not overwritten with the cleared fields.
			if (loaded)
				SaveProxySettings();
		}

		///////////////////////////////////////////////////////////////////////////////////////////////
		//
		// Save Proxy Settings
		// 
		// This is called on LoadPproxySettings to make sure that we have a settings file ready for the next user to edit.
		// 
		///////////////////////////////////////////////////////////////////////////////////////////////
		public void SaveProxySettings()
		{
			StringBuilder proxy_file_contents = new StringBuilder(2048);

			// {
			// "proxy"		 : "http://127.0.0.1",
			// "username"	 : "",
			// "password"	 : "ZzZzZz",
			// "domain" 	 : "",
			// "bypass" 	 : "example.com,"
			// }
			//
			proxy_file_contents.Append("{" +  Environment.NewLine + "\t");

			// Values are escaped as JSON strings, so a quote or backslash in a field reads back as
			// it was written.
			proxy_file_contents.Append("\"proxy\" : \"");
			if ((proxy_text != null) && (proxy_text != String.Empty)) 
				proxy_file_contents.Append(HttpUtility.JavaScriptStringEncode(proxy_text));
			proxy_file_contents.Append("\"," + Environment.NewLine + "\t");

			proxy_file_contents.Append("\"username\" : \"");
			if ((username != null) && (username != String.Empty))
				proxy_file_contents.Append(HttpUtility.JavaScriptStringEncode(username));
			proxy_file_contents.Append("\"," + Environment.NewLine + "\t");

			proxy_file_contents.Append("\"password\" : \"");
			if ((password != null) && (password != String.Empty))
			{
				string encrypted_pwd	= EncryptionUtil.Encrypt(password, eEncryptionApproach.Password, salt);

				proxy_file_contents.Append(encrypted_pwd);
			}
			proxy_file_contents.Append("\"," + Environment.NewLine + "\t");

			proxy_file_contents.Append("\"domain\" : \"");
			if ((domain != null) && (domain != string.Empty))
				proxy_file_contents.Append(HttpUtility.JavaScriptStringEncode(domain));
			proxy_file_contents.Append("\"," + Environment.NewLine + "\t");

			proxy_file_contents.Append("\"bypass\" : \"");
			if (bypass != null)
			{
				string bypass_list	= string.Empty;
				bool	first		= true;

				foreach (var item in bypass)
				{
					if (first == false)
						bypass_list	+= ",";
				
					first	= false;
					bypass_list += item;
				}

				proxy_file_contents.Append(HttpUtility.JavaScriptStringEncode(bypass_list));
			}

			proxy_file_contents.Append("\"" + Environment.NewLine + "}");
			

			{
				string full_file_path			= FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${system_directory}", proxy_filename)));
				File.WriteAllText(full_file_path, proxy_file_contents.ToString());
			}
		}
	}
}
