/*
 * Runs parts of the IDE's startup: it joins launch arguments into a project path, reads a DPI
 * override file, finds font folders, creates default directories, and sets up the start-page
 * banner, title and project layout hooks. It also starts an encrypted local MQTT broker with a
 * newly generated self-signed certificate. It publishes a connection string and QR code for
 * devices, and connects an in-process client that pins that certificate by SHA-256. Incoming
 * messages pass through one dispatcher that matches topic prefixes in MqttSubscriptions, which
 * MqttSubscribe fills once each broker subscription completes. The hello, goodbye, log and
 * start-game handlers update MqttDevices and MqttStarts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Cryptography;
using System.Buffers;
using System.Diagnostics;
using MQTTnet;
using MQTTnet.Server;
using QRCoder;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Threading;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.GUI.Gadgets.Settings;
using Core.CoreOS.System;

namespace SolbeTec
{
	public static partial class IDE
	{
		/// <summary>
		/// Rebuilds a project path that was split on spaces: starting from the first argument,
		/// later arguments are appended with a space until the joined text ends in a project
		/// extension. Example: {"My","Game.yyp","-x"} gives "My", then "My Game.yyp"; the next
		/// check sees ".yyp" and stops, so "-x" is left out.
		/// </summary>
		private static string GetLaunchProjectFromArgs(string[] _args)
		{
			// An empty array yields an empty string, since the loop below never runs.
			string launchParam = _args != null && _args.Length > 0 ? _args[0] : "";

            for (int i = 1; i < _args.Length; i++)
            {
                // The extension test runs on the text built so far, lower-cased, so arguments keep
                // being appended only while the joined path is still incomplete.
                string currentArgument = launchParam.ToLower();
                if(currentArgument.EndsWith(".yyz") || currentArgument.EndsWith(".yyp") || currentArgument.EndsWith(".gmx") || currentArgument.EndsWith(".gmz"))
                {
                    break;
                }
                launchParam += " " + _args[i];
            }

            return launchParam;
		}

		/// <summary>
		/// Helper function for changing the title of the master desktop on language changes
		/// </summary>
		private static void MasterDesktopLanguageOnChange()
		{
			// Once a project is open the start-page title no longer applies, so the handler
			// unsubscribes itself and later language changes skip it.
			if (ProjectManager.Current != null)
			{
				Language.OnLanguageUpdated.Remove(MasterDesktopLanguageOnChange);
				return;
			}

			Desktop desktop = DesktopManager.Get(MasterDesktopID);
			if (desktop != null)
				desktop.Title = StartPageWindowTitle;
		}

		/// <summary>
		/// Shows the first gadget of the IDE_TitleBar layout as its own window that takes mouse
		/// events, keeps it aligned with the desktop's master toolbar, and removes it when the
		/// ide_loaded command runs. Nothing is added when the layout yields no gadgets.
		/// </summary>
		private static void AddMenuBlockingOverlay(int desktopId)
		{
            GUIBase ideBanner = null;
            List<IGadget> banner = LayoutManager.CreateLayout("IDE_TitleBar");
			if (banner != null && banner.Any())
			{
				ideBanner = banner[0] as GUIBase;
				ideBanner.HandleMouseEvents = true;
				WindowManager.AddWindow(ideBanner, false, true);
				var dd = WindowManager.GetDesktopDetails(desktopId);
				// Declared before it is assigned so the lambda can remove its own registration
				// once the banner has been destroyed.
				SystemWeakEventRegistration<PostLayoutEvent> registration = null;
				registration = SolbeTec.GUI.WindowManager.OnPostLayout.DoEveryTime(
					() =>
					{
						if (ideBanner?.Destroyed == true)
							registration?.Remove();

						if (ideBanner != null && !ideBanner.Destroyed)
                        {
							if(dd?.MasterToolBar != null)
							{
								// On each layout pass the toolbar's absolute content top is copied
								// into the banner's Top in pixels, and only written when it
								// differs; a toolbar at y=32 and a banner at 0 gives Top = 32 px.
								var barPos = dd.MasterToolBar.AbsoluteContentRect.y;
								if(ideBanner.Top.ToPixels(ideBanner) != barPos)
									ideBanner.Top = new GUIMeasurement(barPos, eGUIMeasurementMode.Pixel);
							}
                        }
					});

				Command.add(
					() =>
					{
						// Removal is deferred to the next pre-process pass instead of running
						// inside the command callback; the window leaves the manager before the
						// gadget is destroyed.
						SolbeTec.GUI.WindowManager.OnPreProcess.DoOnce(
							_deltaTime =>
							{
								WindowManager.RemoveWindow(ideBanner);
								ideBanner.Destroy();
							});
					}, "ide_loaded", "", "remove banner");
			}
		}

		private static void ValidateOsSpecificFontFolders()
		{
			// The bundled font folder sits beside the entry assembly, under
			// FontManager.DefaultFontDirectory.
			string defaultFontDir = RalvoVel.Combine(
				RalvoVel.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location),
				FontManager.DefaultFontDirectory);
			Stopwatch stopwatch = Stopwatch.StartNew();
			// Before client fonts, which should take priority
			FontManager.ValidateFontFolder(defaultFontDir);
			// The false argument is passed for every system folder, here and in the platform cases
			// below, but not for the bundled folder.
			FontManager.ValidateFontFolder(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), false);

			// Postfix OS additional font folders
			switch (global::Core.CoreOS.System.Platform.OSType)
			{
				case global::Core.CoreOS.System.OSType.Linux:
					FontManager.ValidateFontFolder("/usr/share/fonts", false);
					break;
				case global::Core.CoreOS.System.OSType.MacOS:
					string[] macFontDirs = { "/System/Library/Fonts", "/Library/Fonts" };
					foreach (string dir in macFontDirs)
						FontManager.ValidateFontFolder(dir, false);
					break;
			}
			stopwatch.Stop();

			Log.WriteLine(eLog.Developer, "Discovered system fonts via filesystem in {0}ms", stopwatch.ElapsedMilliseconds);
		}

		private static void TryCreateDefaultDirectoriesFromMacros()
		{
			try
			{
				DefaultMacros.CreateDefaultDirectories();
			}
			catch (UnauthorizedAccessException)
			{
				// Only a denied-access error ends the process, with exit code 0; other exception
				// types are not caught here and go on to the caller.
				Environment.Exit(0);
			}
		}

		/// <summary>
		/// Check dpi_override json for custom settings (usually just used to disable sync). Deliberate comment tag for 'Find All References' use.
		/// </summary>
		private static void ParseDPIOverride()
		{
			Log.WriteLine(eLog.Default, "Check (dpi_override)");
			string dpiDescPath = DPIOverrideFile.StandardPath;
			// Without the file, VSync, bitblt and the DPI percentage keep their current values.
			if (System.IO.File.Exists(dpiDescPath))
			{
				var desc = DPIOverrideFile.LoadFrom(dpiDescPath);
				SystemPlatform.VSync = desc.vsync;
				SystemPlatform.D3D11Bitblt = desc.bitblt;
				// A disabled override resets the master DPI percentage to 100 instead of using the
				// file's value.
				Desktop.MasterDPIOverridePercentageInt = desc.enabled ? desc.value : 100;
			}
		}

		/// <summary>
		/// Starts the broker and client only when the mqtt feature flag is on, which defaults to
		/// off. Any exception escaping the setup is logged and swallowed, so startup carries on
		/// without MQTT.
		/// </summary>
		public static void MqttInitialise()
		{
			try
			{
				if (!IsFeatureEnabled("mqtt", false))
					return;
				// This is the starting port; each failed start that is not a certificate error
				// moves one port up.
				int port = 9001;
				// The login name becomes the broker user and the salt value the password; the same
				// pair goes into the connection string and the in-process client.
				string userName = CurrentUser.LoginName;
				string password = CurrentUser.EncryptionSalt;

                // This thumbprint is the 256 version, not the 160 version which is more common
                string thumbprint256 = string.Empty;

                // The generated certificate carries the single OID given here as its enhanced key
                // usage.
                X509Certificate2 serverCert = CreateSelfSignedCertificate("1.3.6.1.5.5.7.3.8");

                // We must read the SHA-256 as a new certificate create seems to invalidate the value somehow
                using (SHA256 sha256 = SHA256.Create())
                {
                    // Hashes the certificate's raw DER bytes; the 32-byte digest becomes 64
                    // uppercase hex characters, later sent in the connection string and matched by
                    // the client's validation handler.
                    byte[] hashValue = sha256.ComputeHash(serverCert.RawData);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hashValue.Length; i++) sb.Append(hashValue[i].ToString("X2"));
                    thumbprint256 = sb.ToString();
                }

                string topic = "GameMaker";
				bool success = false;
				bool failure = false;

				if (serverCert != null)
				{
					// Retries until one start succeeds or a certificate error occurs; a fresh
					// server and options are built on each pass because a failed server is
					// disposed.
					while (!success && !failure)
					{
						MqttServer mqttServer = null;
						MqttServerOptionsBuilder options = new MqttServerOptionsBuilder()
						.WithoutDefaultEndpoint()
						.WithEncryptedEndpoint()
						.WithConnectionBacklog(100)
						.WithEncryptedEndpointPort(port)
						.WithEncryptionCertificate(serverCert)
						.WithEncryptionSslProtocol(SslProtocols.Tls12);

						var mqttFactory = new MqttServerFactory();
						mqttServer = mqttFactory.CreateMqttServer(options.Build());

						mqttServer.ValidatingConnectionAsync += c =>
						{
							var pw = c.Password;
							// Both name and password must match exactly; anything else is answered
							// with NotAuthorized.
							if (c.UserName == userName && pw == password)
							{
								c.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.Success;
							}
							else
							{
								c.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.NotAuthorized;
							}
							return Task.CompletedTask;
						};

						try
						{
							// Blocks startup until the broker is listening or has thrown.
							mqttServer.StartAsync().GetAwaiter().GetResult();
							success = true;
						}
						catch (CryptographicException e)
						{
							// A certificate error can't be cured by trying another port, so the
							// loop stops and setup ends.
							YYDebug.PrintException("MQTT CryptographicException", e);
							failure = true;
							mqttServer?.Dispose();
						}
						catch (Exception e)
						{
							// Any other start error, such as a port already in use, is logged and
							// the next port is tried.
							Log.WriteLine(eLog.Developer, $"MQTT - {e}");
							port++;
							mqttServer?.Dispose();
						}
					}

					// Nothing after this point is set up once the certificate has failed.
					if (failure) return;

					QRCoder.QRCodeGenerator qrGenerator = new QRCodeGenerator();
					var ip = GetLocalIP();
					// An @ in the user name is written as %40 so it isn't read as the userinfo
					// separator. The query carries both the certificate's SHA-1 Thumbprint and the
					// SHA-256 hex computed above.
					string connStr = $"mqtts://{userName.Replace("@", "%40")}:{password}@{ip}:{port}?thumbprint={serverCert.Thumbprint}&thumprint256={thumbprint256}&topic={topic}";
					// The password is masked before logging. The empty check is needed because
					// String.Replace throws on an empty search string.
					Log.WriteLine(eLog.Developer, "MQTT - Started server: " + (string.IsNullOrEmpty(password) ? connStr : connStr.Replace(password, "****")));
					MqttConnectString = connStr;

					// The whole connection string is URL-encoded into the loader URL's query, and
					// that URL is what the QR code encodes.
					string loader = $"https://local.gx.games?url={EvdaRenHttpUtility.UrlEncode(connStr)}";
					QRCodeData qrCodeData = qrGenerator.CreateQrCode(loader, QRCodeGenerator.ECCLevel.Q);
					PngByteQRCode qrCode = new PngByteQRCode(qrCodeData);
					// Each QR module is 20 pixels, at ECC level Q. The PNG is written to the
					// expanded temp directory under a fixed name, so each run overwrites the
					// previous file.
					byte[] qrCodeAsPngByteArr = qrCode.GetGraphic(20, true);
					MqttQRPNGfilename = RalvoVel.Combine(MacroExpansion.Expand("${temp_directory}"), "ide_mqtt_qr.png");
					System.IO.File.WriteAllBytes(MqttQRPNGfilename, qrCodeAsPngByteArr);

					// The client connects to the broker just started, at the detected local
					// address and the port that finally worked.
					MqttClient = new MqttClientFactory().CreateMqttClient();
					var mqttClientOptions = new MqttClientOptionsBuilder()
						.WithTcpServer(ip.ToString(), port)
						.WithCredentials(userName, password)
						.WithTlsOptions(new MqttClientTlsOptionsBuilder()
						.WithSslProtocols(SslProtocols.Tls12)
						.WithCertificateValidationHandler(certContext =>
						{
							// Pins the exact certificate generated above: the presented
							// certificate's raw bytes are hashed the same way and accepted only on
							// an equal SHA-256 hex string. This handler checks no chain or dates.
							var serverCert = new X509Certificate2(certContext.Certificate);

                            string serverThumbprint256 = string.Empty;
                            using (SHA256 sha256 = new SHA256Managed())
                            {
                                byte[] hashValue = sha256.ComputeHash(serverCert.RawData);
                                StringBuilder sb = new StringBuilder();
                                for (int i = 0; i < hashValue.Length; i++) sb.Append(hashValue[i].ToString("X2"));
                                serverThumbprint256 = sb.ToString();
                            }

                            return serverThumbprint256 == thumbprint256;
						})
						.Build())
						.Build();
					try
					{
						// The first continuation runs whether or not connecting succeeded, so it
						// checks IsConnected before attaching anything. The second continuation
						// logs only if the first one faults.
						MqttClient.ConnectAsync(mqttClientOptions, CancellationToken.None).ContinueWith(
							t =>
							{
								if (!MqttClient.IsConnected)
								{
									return;
								}

								// One dispatcher serves all subscriptions. Each message goes to
								// the first enumerated entry whose key is a prefix of its topic,
								// and later matches are skipped; for example, "T/event/x" matches
								// the key "T/event" stored by the catch-all subscription.
								MqttClient.ApplicationMessageReceivedAsync += msg =>
								{
                                    string data = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);

                                    // check if the we have a subscription for this topic to pass the message on to
                                    foreach (var subscription in MqttSubscriptions)
                                    {
                                        if (msg.ApplicationMessage.Topic.StartsWith(subscription.Key))
                                        {
                                            subscription.Value.Invoke(msg);
                                            break;
                                        }
                                    }

                                    return Task.CompletedTask;
								};

								// Our catch-all sub for MQTT messages
								MqttSubscribe(topic + "/event/#", msg =>
								{
									string data = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
									Log.WriteLine(eLog.Developer, "MQTT - Received msg: " + msg.ApplicationMessage.Topic + " = " + data);
								});

                                MqttSubscribe(topic + "/hello", msg =>
								{
                                    string data = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
                                    var dict = JsonHelper.DeserializeObject(data);

								    // A hello needs all four keys, and capabilities must
								    // deserialize as an ArrayList of strings. A sender already in
								    // MqttDevices is ignored, so repeated hellos neither duplicate
								    // nor re-initialise a device.
								    if (dict.ContainsKey("senderId") && dict.ContainsKey("name") && dict.ContainsKey("platform") && dict.ContainsKey("capabilities"))
									{
									    var senderId = dict["senderId"].ToString();
										var name = dict["name"].ToString();
										var platform = dict["platform"].ToString();
                                        var caps = (dict["capabilities"] as System.Collections.ArrayList).ToArray(typeof(string)) as string[];
                                        if (!MqttDevices.Any(x => x.ID == senderId))
										{
										    var mqttDevice = new MqttClientDevice(topic, senderId, name, platform, caps);
											MqttDevices.Add(mqttDevice);
											mqttDevice.Initialise();

                                            // Capabilities are logged comma-joined with a trailing
                                            // comma, for example "a,b,".
                                            StringBuilder sc = new StringBuilder();
                                            foreach (string c in caps)
                                            {
                                                sc.Append(c);
                                                sc.Append(',');
                                            }
                                            Log.WriteLine(eLog.Developer, $"MQTT - Hello device: id={senderId}, name={name}, platform={platform}, capabilities={sc}");
										}
									}
								});

                                MqttSubscribe(topic + "/goodbye", msg =>
								{
                                    string data = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
                                    var dict = JsonHelper.DeserializeObject(data);

                                    // The goodbye is logged even when the sender was never
                                    // registered.
                                    if (dict.ContainsKey("senderId"))
									{
                                        var senderId = dict["senderId"].ToString();

										var mqttClientDevice = MqttDevices.FirstOrDefault(p => p.ID == senderId);
										if (mqttClientDevice != null)
										{
											MqttDevices.Remove(mqttClientDevice);
										}

										Log.WriteLine(eLog.Developer, "MQTT - Goodbye device: id=" + senderId);
									}
								});

								MqttSubscribe(topic + "/all/startGame", MqttstartGameSubscription);

								// The logs topic repeats the base segment, giving
								// <base>/<base>/logs.
								MqttSubscribe(topic + "/" + topic + "/logs", MqttlogsSubscription);
                        }).ContinueWith(task =>
							{
								Log.WriteLine(eLog.Developer, "ConnectAsync : Exception : {0}", task.Exception);
							}, TaskContinuationOptions.OnlyOnFaulted);
					}
					catch (Exception e)
					{
						Log.WriteLine(eLog.Developer, "MqttClient.ConnectAsync : Exception : {0}", e);
					}
				}
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Developer, "MQTTInitialise : Exception : {0}", e);
			}
		}
		/// <summary>
		/// Turns a logs message into console lines. Each entry in the logs array must be a
		/// dictionary with ts, level and text keys, and is written to both the developer log and
		/// the studio console as "name :: level :: text". The name is the registered device's name,
		/// or the raw senderId if no device matches.
		/// </summary>
		public static void MqttlogsSubscription(MqttApplicationMessageReceivedEventArgs msg)
		{
            string data = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
            var dict = JsonHelper.DeserializeObject(data);

            if (dict.ContainsKey("senderId") && dict.ContainsKey("logs"))
			{
                var senderId = dict["senderId"].ToString();
				string name = senderId;

				foreach (var device in MqttDevices)
				{
					if (device.ID == senderId)
					{
						name = device.Name;
						break;
					}
				}

                var logs = (dict["logs"] as System.Collections.ArrayList).ToArray(typeof(object)) as object[];

				foreach (var l in logs)
				{
					var assoc = l as Dictionary<string, object>;
					var timestamp = assoc["ts"].ToString();
					var level = assoc["level"].ToString();
					var text = assoc["text"].ToString();

					string output = $"{name} :: {level} :: {text}";
					Log.WriteLine(eLog.Developer, output);

					StudioConsole.WriteLine(output);
				}
			}
		}

		/// <summary>
		/// Queues the runtime URL for devices to start. The second-to-last topic segment picks the
		/// scope: "all" queues one entry per known device, and any other value queues only the
		/// sending device, if it is registered. Logging is enabled on each queued device with its
		/// OutputFlag.
		/// </summary>
		public static void MqttstartGameSubscription(MqttApplicationMessageReceivedEventArgs msg)
		{
			string data = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
            var dict = JsonHelper.DeserializeObject(data) as Dictionary<string, object>;
            if (dict.ContainsKey("senderId") && dict.ContainsKey("url"))
			{
                var senderId = dict["senderId"].ToString();
                var runtimeUrl = dict["url"].ToString();

				var topic = msg.ApplicationMessage.Topic;
				// Example: for "T/all/startGame", lastSlashPos is 5 and prevSlashPos is 1, so the
				// substring from index 2 with length 3 is "all".
				var lastSlashPos = topic.LastIndexOf('/');
				var prevSlashPos = topic.LastIndexOf('/', lastSlashPos - 1);
				var scopeString = topic.Substring(prevSlashPos + 1, lastSlashPos - (prevSlashPos + 1));
				if (scopeString == "all")
				{
					foreach (var device in MqttDevices)
                    {
						MqttStarts.Push(new KeyValuePair<string, MqttClientDevice>(runtimeUrl, device));
						device.EnableLogging(device.OutputFlag);
					}
				}
				else
				{
					var device = MqttDevices.FirstOrDefault(a => a.ID == senderId);
					if (device != null)
					{
						device.EnableLogging(device.OutputFlag);
						MqttStarts.Push(new KeyValuePair<string, MqttClientDevice>(runtimeUrl, device));
					}
				}
				Log.WriteLine(eLog.Developer, "MQTT - startGame: senderId=" + senderId + ", url=" + runtimeUrl);
			}
		}

        /// <summary>
        /// Does nothing while the client is disconnected. The handler is stored once the broker
        /// subscription task completes, keyed by the filter with any trailing "/#" removed so the
        /// dispatcher's prefix test can match; "T/event/#" is stored as "T/event". Subscribing the
        /// same key again replaces the handler.
        /// </summary>
        private static void MqttSubscribe(string _topic, Action<MqttApplicationMessageReceivedEventArgs> _action)
        {
            if (MqttClient.IsConnected)
            {
                MqttClient.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(_topic).Build()).ContinueWith(
                    t =>
                    {
                        // Our subscriptions include wildcard(s) of '#'
                        string topic = _topic.EndsWith("/#") ? _topic.Substring(0, _topic.Length - 2) : _topic;
                        MqttSubscriptions.AddOrUpdate(topic, _action, (key, oldValue) => _action);
                        Log.WriteLine(eLog.Developer, string.Format("MQTT - Subscribed to {0} with {1}", _topic, topic));
                    }).ContinueWith(
                    task =>
                    {
                        // Attached to the registration continuation, so it logs only when storing
                        // the handler faults.
                        Log.WriteLine(eLog.Developer, "MqttSubscribe : Exception : {0}", task.Exception);
                    }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Builds a short-lived RSA certificate for localhost. Its SAN lists IPv4 loopback, IPv6
        /// loopback and "localhost", its key usages cover signing and key encipherment, and it is
        /// signed with SHA-512 and PKCS#1 padding.
        /// </summary>
        private static X509Certificate2 CreateSelfSignedCertificate(string oid)
        {
            SubjectAlternativeNameBuilder sanBuilder = new SubjectAlternativeNameBuilder();
            sanBuilder.AddIpAddress(IPAddress.Loopback);
            sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
            sanBuilder.AddDnsName("localhost");

            using (RSA rsa = RSA.Create())
            {
                var request = new CertificateRequest(
                    "CN=localhost",
                    rsa,
                    HashAlgorithmName.SHA512,
                    RSASignaturePadding.Pkcs1);

                request.CertificateExtensions.Add(
                    new X509KeyUsageExtension(X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false)
                );

                request.CertificateExtensions.Add(
                    new X509EnhancedKeyUsageExtension(
                        new OidCollection {
                            new Oid(oid)
                        },
                        false));

                request.CertificateExtensions.Add(sanBuilder.Build());

                // Valid only from ten minutes before creation to ten minutes after.
                var certificate = request.CreateSelfSigned(
                    DateTimeOffset.Now.AddMinutes(-10),
                    DateTimeOffset.Now.AddMinutes(10));
                
                try
                {
                    // Re-importing from PFX bytes gives a separate certificate object that holds
                    // the private key under the given storage flags. This lets the temporary
                    // certificate be disposed in finally and the RSA object by the using block.
                    return new X509Certificate2(
                        certificate.Export(X509ContentType.Pfx),
                        (string)null,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                }
                finally
                {
                    certificate?.Dispose();
                }
            }
        }

        /// <summary>
        /// Finds the IPv4 address of the interface used for outbound traffic; connecting a UDP
        /// socket only picks a route and sends no packet. On any error the result stays
        /// "localhost".
        /// </summary>
        public static string GetLocalIP()
        {
            String localIP = "localhost";
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    socket.Connect("8.8.8.8", 65530);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    localIP = endPoint.Address.ToString();
                }
            }
            catch (Exception)
            {
            }
            return localIP;
        }

        /// <summary>
        /// Add an event which can test to see if a system font changed on load
        /// </summary>
        private static void AddVerifySystemFontChangedAfterLoadCommand()
        {
            // The check runs when the ide_loaded command fires.
            Command.add(VerifySystemFontChangedAfterLoad, "ide_loaded", "", "Check if a system font changed during startup");
        }

        private static void VerifySystemFontChangedAfterLoad()
        {
        }

        /// <summary>
        /// Helper function to reload font lists.
        /// </summary>
        private static void UserUpdateSystemFonts()
        {
            // Reloads the font list before raising the event, so listeners see the new list.
            FontManager.ReloadFontList();
            OnSystemFontsUpdated.Throw();
        }

		/// <summary>
		/// Logs the command line arguments passed to Studio on input
		/// </summary>
		/// <param name="_args"></param>
		private static void LogCommandLineArgs(string[] _args)
		{
			if (_args == null) return;
			StringBuilder sb = new StringBuilder();
			sb.Append("Command line arguments:");
			// Each argument goes on its own line after the header; null input logs nothing.
			for (int i = 0; i < _args.Length; i++)
				sb.Append($"\n{_args[i]}");
			Log.WriteLine(eLog.Default, sb.ToString());
		}

		/// <summary>
		/// Helper function to create the project tab layout wrapper & its hooks
		/// </summary>
        private static void InitialiseProjectLayout()
        {
            // The layout is initialised with the window manager before the save and load hooks are
            // attached.
            UserPrefs.ProjectLayout.Initialise(WindowManager);

            // Hook into the project layout saving to save the target config into project node
            UserPrefs.ProjectLayout.OnProjectNodeSave.DoEveryTime(
                _rootNode =>
                {
                    // The target config is saved as an ActiveConfig attribute only when a project
                    // with a non-empty config is current.
                    string targetConfig = ProjectInfo.Current?.config;
                    if (!string.IsNullOrEmpty(targetConfig))
                        _rootNode.SetAttribute("ActiveConfig", targetConfig);
                });

            UserPrefs.ProjectLayout.OnProjectNodeSave.DoEveryTime(User.TargetManager.TargetManager_SaveTargetInfo);
            UserPrefs.ProjectLayout.OnProjectNodeLoad.DoEveryTime(User.TargetManager.TargetManager_LoadTargetInfo);
        }

		/// <summary>
		/// Checks if the user is signed in when trying to create a package, & close the dialog if they are.
		/// Else, show this dialog informing them to sign in.
		/// </summary>
		/// <param name="_args">Command args to pass forward to package_program</param>
		private static void TryPackageProgramImpl(params object[] _args)
		{
			// When the user is logged in, the arguments go straight to the package_program command
			// and no dialog is shown.
			if (!UserManager.CurrentUser().IsLoggedIn)
			{
				// Answering Yes opens the login with false. The legacy link label instead opens it
				// with true and closes the dialog itself.
				ConfirmDialog sign_in_dialog = ConfirmDialog.ShowDialog("SignInDialog",
					_confirmed =>
					{
						if (_confirmed == ConfirmDialog.eResult.Yes)
							UserManager.ShowLogin(false);
					},
					"runtime_sign_in",
					"runtime_sign_in_title", null, true, -1, null, false, null);

				if (sign_in_dialog != null)
				{
					sign_in_dialog.MessageLabel2.LocalisationCaption = "UserLogin_MessageSSO";
					LinkLabel linkLabel = sign_in_dialog.FindGadget<LinkLabel>("legacy_sign_in_label", true);
					Action action_override = new Action(delegate
					{
						UserManager.ShowLogin(true);
						sign_in_dialog.Close();
					});
					if (linkLabel != null)
                        linkLabel.OnClick = action_override;

					var legacyIdLabel = sign_in_dialog.FindGadget<Grid>("legacy_grid", true);
					// The legacy sign-in grid is disabled when the user has an empty identity.
					legacyIdLabel.RequestDisabled = UserManager.HasEmptyIdentity();
				}
			}
			else
			{
				Command.execute("package_program", _args);
				return;
			}
		}
	}
}
