/*
 * Start-up helpers for the IDE, most of which queue work with the command system under named
 * events such as "ide_loaded" or "splash_screen_begin" rather than running it at once. That work
 * includes the font-folder scan, the resource scan, the debug menu, crash-dump checks and a
 * temporary title-bar overlay. Launch arguments are joined back into one project path.
 * MqttInitialise, behind the "mqtt" feature flag, starts a TLS MQTT broker on the first free port
 * from 9001, writes a QR code holding its connection string, and connects its own client. That
 * client is pinned to the certificate's SHA-256 thumbprint. Incoming messages are routed through
 * the shared MqttSubscriptions prefix table to handlers that maintain MqttDevices and MqttStarts.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Ace.Studio.Extensions;
using CodeEditor;
using Core.CoreOS.System;
using GMS;
using GMS.InDevelopment;
using GMS.Targets;
using GMSCJsonLibrary;
using GMSUI;
using Graphics;
using Graphics.Text;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using MQTTnet.Server;
using OSCore;
using PropertyEditor;
using QRCoder;
using Steamworks;
using SystemAndResourceEditorPlugins.DecalSystem.YYDecals;
using SystemFacade;
using SystemPlugins;
using SystemPlugins.DecalSystem.YYDecals;
using SystemPlugins.IrregularShapeCollisionSystem;
using SystemPlugins.IrregularShapeCollisionSystem.DataTypes;
using SystemPlugins.SceneGraphSystem.YYSceneGraph;
using Utils;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Build;
using SolbeTec.Core.data;
using SolbeTec.Core.General;
using SolbeTec.Core.Types.Interfaces;
using SolbeTec.Core.Types.Math;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Gadgets.Settings.TreeView;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.SettingsMenu;
using SolbeTec.Plugins;
using SolbeTec.Preferences;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Utils;
using YYAnimCurveSystem;
using YYCC.JSON;
using bs = OSCore.BestSelections;
using Cmd = SolbeTec.Plugins.Command;

namespace SolbeTec
{
    public static partial class IDE
    {
        #region Init

        // *******************************
        // Startup
        // *******************************

        /// <summary>
        /// Handle the situation where we have opened the font to steal data
        /// </summary>
        static void HandleFontVirus()
        {
            // Either font manager can raise the flag; if so, an error dialog is queued under
            // "ide_loaded" so it appears once the IDE is up rather than during start-up.
            if (FontManager.VirusFontFound || HbFontManager.VirusFontFound)
            {
                Cmd.add(() => ConfirmDialog.ShowDialog("FontVirusErrorDialog", OnOkButton, "FontManager_VirusError", "FontManager_VirusErrorTitle"), "ide_loaded", "", "Throw Virus Font Error");
            }
        }

        /// <summary>
        /// Check for crash dumps after IDE has fully loaded
        /// </summary>
        static void AddProcessCrashDumpsCommand()
        {
            // Only registers the crash-report check; the check itself runs when the "ide_loaded"
            // command event fires.
            Cmd.add(CrashReporter.OnIDELoaded, "ide_loaded", "", "Check for crash dumps to upload...");
        }

        /// <summary>
        /// Registers the initial resource scan under "ide_loaded" instead of running it during
        /// start-up.
        /// </summary>
        static void AddScanForResourcesCommand()
        {
            void initialResourceScan()
            {
                // Resources are found before resource adapters, and ProjectInfo is initialised
                // only after both scans.
                ResourceInfo.FindAllResources();
                ResourceInfo.FindAllResourceAdapters();
                // The prefab folder path is built by macro expansion, so it follows whatever
                // CommonApplicationData and program_dir_name resolve to on this machine.
                ProjectInfo.Init(MacroExpansion.Expand("${CommonApplicationData}/${program_dir_name}/Prefabs"));
                ProjectInfo.IsIDE = true;
            }

            Cmd.add(initialResourceScan, "ide_loaded", "", "scan for resources");
        }

        /// <summary>
        /// Registers the shutdown block under "splash_screen_begin", so it is queued for an earlier
        /// event than the other commands here, which wait for "ide_loaded".
        /// </summary>
        static void AddBlockShutdownCommand()
        {
            void blockShutdown()
            {
                // The localised message is looked up when the command runs, not when it is
                // registered.
                BlockShutdown(Language.GetString("IDE_ShutdownBlocked"));
            }

            Cmd.add(blockShutdown, "splash_screen_begin", "", "block shutdown");
        }

        static void AddDebugMenuCommand()
        {
            void DebugMenuItem()
            {
                InitDebugMenu(); // in the cmd system so we get debug menu items when the license changes too
                // Besides the immediate call, InitDebugMenu is hooked to every license change so
                // the menu is rebuilt with the new license.
                OnLicenseChanged.DoEveryTime(InitDebugMenu);
            }

            Cmd.add(DebugMenuItem, "ide_loaded", "", "Add debug menu");
        }

        // Collate all of the passed in command line args into a single string (to account for spaces in folders)
        static string GetLaunchProjectFromArgs(string[] _args)
        {
            // The first argument starts the path, and an empty or missing argument array gives an
            // empty start.
            string launch_project = _args is { Length: > 0 } ? _args[0] : "";

            // Each later argument is appended with a single space until the text built so far ends
            // in a project extension. Example: ["C:\My", "Games\a.yyp", "-x"] gives "C:\My
            // Games\a.yyp", and "-x" is left out.
            for (int j = 1; j < _args.Length; j++)
            {
                // Lower-casing makes the extension test case-insensitive, so ".YYP" also ends the
                // path.
                string lowerCase = launch_project.ToLower();

                if (lowerCase.EndsWith(".yyz") || lowerCase.EndsWith(".yyp")
                    || lowerCase.EndsWith(".gmx") || lowerCase.EndsWith(".gmz"))
                    break; // that's our end of string...

                // Only single spaces are restored, so runs of spaces in the original folder name
                // come back as one.
                launch_project = launch_project + " " + _args[j];
            }

            return launch_project;
        }

        /// <summary>
        /// Language-change handler that keeps the start desktop's title in step with the current
        /// language until a project is open.
        /// </summary>
        static void MasterDesktopLanguageOnChange()
        {
            // test for project
            if ((object)ProjectManager.Current != null)
            {
                // Once a project exists the handler unregisters itself, so the start-page title is
                // no longer rewritten on later language changes.
                Language.OnLanguageUpdated.Remove(MasterDesktopLanguageOnChange);
                return;
            }

            // A missing master desktop is tolerated; the title is simply not updated.
            Desktop startDesktop = DesktopManager.Get(MasterDesktopID);

            if (startDesktop != null)
            {
                startDesktop.Title = StartPageWindowTitle;
            }
        }

        /// <summary>
        /// Puts the "IDE_TitleBar" layout over the menu area as a mouse-capturing window, keeps it
        /// just under the master toolbar, and queues its removal for "ide_loaded".
        /// </summary>
        static void AddMenuBlockingOverlay(int desktopId)
        {
            // Declared outside the lambdas so the layout callback and the removal action share the
            // same banner instance.
            GUIBase ideBanner = null; // define scope
            var layout = LayoutManager.CreateLayout("IDE_TitleBar");
            // An empty or missing layout means no overlay and no removal command.
            if (layout != null && layout.Any())
            {
                ideBanner = layout[0] as GUIBase;

                // Taking mouse events lets the banner swallow clicks meant for the gadgets
                // underneath it.
                ideBanner.HandleMouseEvents = true;
                WindowManager.AddWindow(ideBanner, false, true);

                // make sure it's positioned below the toolbar
                var dd = WindowManager.GetDesktopDetails(desktopId);
                // Set to null first so the lambda below can refer to its own registration and
                // remove itself.
                SystemWeakEventRegistration<PostLayoutEvent> registration = null;

                registration = WindowManager.OnPostLayout.DoEveryTime(() =>
                {
                    // Once the banner is destroyed, the post-layout hook unregisters itself so it
                    // does not keep running.
                    if (ideBanner?.Destroyed == true) registration?.Remove();

                    if (ideBanner != null && !ideBanner.Destroyed)
                    {
                        if (dd?.MasterToolBar != null)
                        {
                            // The toolbar's absolute content top is used as a pixel offset, and
                            // Top is rewritten only when it differs, so unchanged layouts don't
                            // reassign it.
                            var topOffset = dd.MasterToolBar.AbsoluteContentRect.y;
                            if (ideBanner.Top.ToPixels(ideBanner) != topOffset)
                            {
                                ideBanner.Top = new GUIMeasurement(topOffset, eGUIMeasurementMode.Pixel);
                            }
                        }
                    }
                });

                // use delay delete system to ensure that we do this after all gui has been updated
                // this alleviates the issue of clicking on the read only overlay activates whatever gadget
                // is behind it, such as the asset name
                void action()
                {
                    // Removal is deferred to the next pre-process pass so the banner stays in
                    // place until pending GUI work has run.
                    WindowManager.OnPreProcess.DoOnce((_deltaTime) =>
                    {
                        // The window is taken out of the manager before being destroyed, and the
                        // destroyed flag then ends the post-layout hook above.
                        WindowManager.RemoveWindow(ideBanner);
                        ideBanner.Destroy();
                    });
                }

                Cmd.add(action, "ide_loaded", "", "remove banner");
            }
        }

        /// <summary>
        /// Build a list of 'safe' System Folders to walk for fonts
        /// We define one folder for resources within the IDE, this is OS agnostic and will be the primary location for 'system' fonts
        ///     that ship with the IDE
        /// Next, we define a list of OS locations where system fonts might be stored.   At one time these registry entries were reliable but not so much any more
        ///     so walking the folders is 'best practise'
        /// </summary>
        static void ValidateOsSpecificFontFolders()
        {
            // The shipped font folder sits beside the entry assembly, under
            // FontManager.DefaultFontDirectory.
            string assemblySpecificFontDirectory = RalvoVel.Combine(RalvoVel.GetDirectoryName(Assembly.GetEntryAssembly().Location), FontManager.DefaultFontDirectory);
            var stopwatch = Stopwatch.StartNew();

            // Only the shipped folder is validated with the flag set to true; every OS folder is
            // passed false.
            FontManager.ValidateFontFolder(assemblySpecificFontDirectory, true);
            // The .NET special Fonts folder is checked on every OS before the per-OS folders
            // below.
            FontManager.ValidateFontFolder(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), false);

            switch (global::Core.CoreOS.System.Platform.OSType)
            {
                case global::Core.CoreOS.OSType.Windows:
                {
                    // On Windows nothing extra is scanned beyond the special Fonts folder above.
                    break; // details of folder stored in registry
                }
                case global::Core.CoreOS.OSType.MacOS:
                {
                    // On macOS both the system font folder and the all-users font folder are
                    // validated.
                    string[] systemFontsPaths = new string[]
                    {
                     @"/System/Library/Fonts", // main location for most fonts
                     @"/Library/Fonts", // for additional third-party font installs available to all users
                    };

                    foreach (var systemFontsPath in systemFontsPaths)
                        FontManager.ValidateFontFolder(systemFontsPath, false);

                    break;
                }
                case global::Core.CoreOS.OSType.Linux:
                {
                    // https://unix.stackexchange.com/questions/497146/create-a-font-cache-of-SHARED-fonts-on-ubuntu
                    // all shared fonts defined either here
                    FontManager.ValidateFontFolder(@"/usr/share/fonts", false);

                    // that's all for SHARED fonts, the rest is local to user
                    break;
                }
            }


            // The elapsed time covers every folder validated above and is logged in milliseconds.
            stopwatch.Stop();
            Log.WriteLine(eLog.Default, "Discovered system fonts via filesystem in {0}ms", stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Creates the macro-defined default directories and ends the process if access is denied.
        /// </summary>
        static void TryCreateDefaultDirectoriesFromMacros()
        {
            try
            {
                DefaultMacros.CreateDefaultDirectories();
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial ends the process with exit code 0; other exceptions are not caught
                // here and propagate to the caller.
                Environment.Exit(0);
            }

        }

        /// <summary>
        /// Reads the optional DPI override file and applies its vsync, bitblt and DPI percentage
        /// settings before windows are created.
        /// </summary>
        static void ParseDPIOverride()
        {
            Log.WriteLine(eLog.Default, "Check (dpi_override)");
            // DPI Override test - hack until settings are in place
            // test for dpi_override file - bit of a hack, but gets it working quite quickly - to be applied to all windows on load

            string dpiFile = DPIOverrideFile.StandardPath;

            // With no override file, the existing VSync, bitblt and DPI settings are left as they
            // are.
            if (File.Exists(dpiFile))
            {
                DPIOverrideFile dpiLoad = DPIOverrideFile.LoadFrom(dpiFile);

                SystemPlatform.VSync = dpiLoad.vsync;
                SystemPlatform.D3D11Bitblt = dpiLoad.bitblt;
                // A disabled override falls back to 100 percent; when enabled, the file's value is
                // used as an integer percentage.
                Desktop.MasterDPIOverridePercentageInt = dpiLoad.enabled ? dpiLoad.value : 100;
            }
        }

        /// <summary>
        /// Starts the local MQTT broker and its own client, then subscribes to the device topics.
        /// Every exception is caught and logged, so a failure here never stops IDE start-up.
        /// </summary>
        public static void MqttInitialise()
        {
            try
            {
                // The feature defaults to off, so nothing happens unless "mqtt" is explicitly
                // enabled.
                if (IsFeatureEnabled("mqtt", false))
                {
                    // Starting port; each failed bind attempt below moves on to the next port
                    // number.
                    int port = 9001;
                    var userName = CurrentUser.LoginName;
                    // The user's encryption salt doubles as the broker password that clients must
                    // supply.
                    var password = CurrentUser.EncryptionSalt;
                    string thumbprint256 = string.Empty;

                    // A fresh self-signed certificate is made on every call and serves both the
                    // broker endpoint and the thumbprint pin.
                    var cert = CreateSelfSignedCertificate("1.3.6.1.5.5.7.3.8"); // OID for Basic constraints CA: False"
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        // SHA-256 of the certificate's raw bytes, written as two uppercase hex
                        // digits per byte, gives a 64-character thumbprint. The client's
                        // validation handler below recomputes it the same way.
                        byte[] hash = sha256.ComputeHash(cert.RawData);
                        StringBuilder builder = new StringBuilder();
                        for (int i = 0; i < hash.Length; i++)
                        {
                            builder.Append(hash[i].ToString("X2"));
                        }
                        thumbprint256 = builder.ToString();
                    }

                    // Root topic; every subscription and device topic below is built from it.
                    string topic = "GameMaker";

                    // broken means the broker started and the port is settled; fatalError means a
                    // certificate problem that no other port can fix.
                    bool broken = false;
                    bool fatalError = false;
                    if (cert != null)
                    {
                        // Find available port from 9001
                        while (!broken && !fatalError)
                        {
                            MqttServer mqttServer = null;
                            // Only the encrypted endpoint is opened (the default endpoint is
                            // disabled), on TLS 1.2, with a backlog of 100 pending connections.
                            var optionsBuilder = new MqttServerOptionsBuilder()
                                .WithoutDefaultEndpoint()
                                .WithEncryptedEndpoint()
                                .WithConnectionBacklog(100)
                                .WithEncryptedEndpointPort(port)
                                .WithEncryptionCertificate(cert)
                                .WithEncryptionSslProtocol(SslProtocols.Tls12);

                            mqttServer = new MqttServerFactory().CreateMqttServer(optionsBuilder.Build());
                            // Connections are accepted only when both user name and password match
                            // exactly; anything else is rejected as a bad user name or password.
                            mqttServer.ValidatingConnectionAsync += (args) =>
                            {
                                var passwd = args.Password;
                                if (args.UserName == userName && passwd == password)
                                {
                                    args.ReasonCode = MqttConnectReasonCode.Success;
                                }
                                else
                                {
                                    args.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                                }
                                return Task.CompletedTask;
                            };
                            try 
                            {
                                // Blocks until the broker has started, so the chosen port is known
                                // before the connection string is built.
                                mqttServer.StartAsync().GetAwaiter().GetResult();
                                broken = true;
                            }
                            catch (CryptographicException ex) { YYDebug.PrintException("MQTT CryptographicException", ex); fatalError = true; mqttServer?.Dispose(); } 
                            catch (Exception ex) { Log.WriteLine(eLog.Developer, "MQTT - " + ex.ToString()); port++; mqttServer?.Dispose(); }
                        }
                        // A certificate failure skips the QR code and client set-up entirely,
                        // leaving MqttClient and MqttConnectString unset.
                        if (fatalError)
                            return;

                        // Create QR code 
                        var qrGenerator = new QRCodeGenerator();
                        // The LAN address of this machine goes into the connection string so other
                        // devices can reach the broker.
                        var ip = GetLocalIP();
                        // "@" in the user name is escaped as %40 so it cannot be mistaken for the
                        // separator before the host. Both the standard thumbprint and the SHA-256
                        // one are included so a device can pin the certificate.
                        var connectString = $"mqtts://{userName.Replace("@", "%40")}:{password}@{ip}:{port}?thumbprint={cert.Thumbprint}&thumprint256={thumbprint256}&topic={topic}";
                        // The password is masked as *** in the log line only; MqttConnectString
                        // keeps it in full.
                        Log.WriteLine(eLog.Developer, "MQTT - Started server: " + connectString.Replace(":" + password + "@", ":***@"));
                        MqttConnectString = connectString;
                        // The whole connection string is URL-encoded as one query value inside the
                        // QR payload.
                        var qrStringToEncode = $"https://local.devicelink.example?url={EvdaRenHttpUtility.UrlEncode(connectString)}";  
                        // Error-correction level Q, rendered as a PNG at 20 pixels per module.
                        Byte[] byteQRCode = new PngByteQRCode(qrGenerator.CreateQrCode(qrStringToEncode, QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1)).GetGraphic(20);
                        // The PNG goes to a fixed file name in the temp directory and is
                        // overwritten on each call.
                        MqttQRPNGfilename = RalvoVel.Combine(MacroExpansion.Expand("${temp_directory}"), "ide_mqtt_qr.png");
                        File.WriteAllBytes(MqttQRPNGfilename, byteQRCode);

                        // Create the mqtt client connection
                        var factory = new MqttClientFactory();
                        MqttClient = factory.CreateMqttClient();

                        // The client connects to the same IP and port that were put in the
                        // connection string, with the same credentials and TLS 1.2.
                        var options = new MqttClientOptionsBuilder()
                                .WithTcpServer(ip.ToString(), port)
                                .WithCredentials(userName, password)
                                .WithTlsOptions(
                                    new MqttClientTlsOptionsBuilder()
                                    .WithSslProtocols(SslProtocols.Tls12)
                                    .WithCertificateValidationHandler((certContext) => {
                                        // The server certificate is accepted only when its SHA-256
                                        // thumbprint equals the one computed at start-up, which
                                        // pins the client to this broker's own certificate.
                                        var tmpCert = new X509Certificate2(certContext.Certificate);
                                        string tmpThumb = string.Empty;
                                        using (SHA256 sha256 = new SHA256Managed())
                                        {
                                            byte[] hash = sha256.ComputeHash(tmpCert.RawData);
                                            StringBuilder builder = new StringBuilder();
                                            for (int i = 0; i < hash.Length; i++)
                                            {
                                                builder.Append(hash[i].ToString("X2"));
                                            }
                                            tmpThumb = builder.ToString();
                                        }
                                        return tmpThumb == thumbprint256;
                                    })
                                    .Build()
                                ).Build();

                        try {
                            // Connection is asynchronous. The handlers and subscriptions are set
                            // up in the continuation, and a second continuation logs only faulted
                            // tasks.
                            MqttClient.ConnectAsync(options, System.Threading.CancellationToken.None)
                                .ContinueWith(a => {
                                    // If the connect did not succeed, no message handler or
                                    // subscriptions are added.
                                    if (!MqttClient.IsConnected)
                                        return;
                                    
                                    // Routes each incoming message to the first registered prefix
                                    // that its topic starts with. Keys are matched in the
                                    // dictionary's enumeration order, and only one handler runs
                                    // per message.
                                    MqttClient.ApplicationMessageReceivedAsync += (msg => {
                                        var str = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
                                        foreach (var subs in MqttSubscriptions)
                                        {
                                            // Plain prefix matching: a key "T/event" also matches
                                            // "T/eventX", not just topics under "T/event/".
                                            if (msg.ApplicationMessage.Topic.StartsWith(subs.Key))
                                            {
                                                subs.Value.Invoke(msg);
                                                break;
                                            }
                                        }
                                        return Task.CompletedTask;                                      
                                    });
                                    // List devices which say hello, making sure they are unique
                                    MqttSubscribe($"{topic}/event/#", (msg) => {
                                        var str = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
                                        Log.WriteLine(eLog.Developer, "MQTT - Received msg: " + msg.ApplicationMessage.Topic + " = " + str);
                                    });
                                    // Hello messages register devices; the payload must carry
                                    // senderId, name, platform and capabilities, otherwise it is
                                    // ignored.
                                    MqttSubscribe($"{topic}/hello", (msg) => {
                                        var str = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
                                        var obj = JsonHelper.DeserializeObject(str);
                                        if (obj.ContainsKey("senderId") && obj.ContainsKey("name") && obj.ContainsKey("platform") && obj.ContainsKey("capabilities"))
                                        {
                                            var id = obj["senderId"].ToString();
                                            var name = obj["name"].ToString();
                                            var platform = obj["platform"].ToString();
                                            // capabilities is expected to deserialise as an
                                            // ArrayList of strings.
                                            var capabilities = (obj["capabilities"] as ArrayList).ToArray(typeof(string)) as string[];
                                            // A device ID that is already listed is ignored, so
                                            // repeated hellos do not create duplicates or re-run
                                            // Initialise.
                                            if (!MqttDevices.Any(x => x.ID == id))
                                            {
                                                var device = new MqttClientDevice(topic, id, name, platform, capabilities);
                                                IDE.MqttDevices.Add(device);
                                                // The device is added to the list before Initialise
                                                // runs on it.
                                                device.Initialise();
                                                // Capabilities are joined for the log with a
                                                // trailing comma after each, e.g. "a,b,".
                                                var strCapabilities = new StringBuilder();
                                                foreach (var s in capabilities)
                                                {
                                                    strCapabilities.Append(s);
                                                    strCapabilities.Append(',');
                                                }
                                                Log.WriteLine(eLog.Developer, $"MQTT - Hello device: id={id}, name={name}, platform={platform}, capabilities={strCapabilities}");
                                            }
                                        }
                                    });
                                    MqttSubscribe($"{topic}/goodbye", (msg) => {
                                        var str = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
                                        var obj = JsonHelper.DeserializeObject(str);
                                        // Goodbye removes the device with that ID if present; the
                                        // goodbye is logged even when no such device was known.
                                        if (obj.ContainsKey("senderId"))
                                        {
                                            var id = obj["senderId"].ToString();
                                            var device = MqttDevices.FirstOrDefault(p => p.ID == id);
                                            if (device != null)
                                                MqttDevices.Remove(device);
                                            Log.WriteLine(eLog.Developer, "MQTT - Goodbye device: id=" + id);
                                        }
                                    });

                                    MqttSubscribe($"{topic}/all/startGame", MqttstartGameSubscription);

                                    // Logs arrive on the root topic repeated twice, e.g.
                                    // "T/T/logs".
                                    MqttSubscribe($"{topic}/{topic}/logs", MqttlogsSubscription);
                                }).ContinueWith(task => {
                                    Log.WriteLine(eLog.Developer, "ConnectAsync : Exception : {0}", task.Exception);
                                }, TaskContinuationOptions.OnlyOnFaulted);
                        } catch (Exception ex) { Log.WriteLine(eLog.Developer, "MqttClient.ConnectAsync : Exception : {0}", ex); }
                    }
                }
            }
            catch (Exception ex) { Log.WriteLine(eLog.Developer, "MQTTInitialise : Exception : {0}", ex); }
        }

        /// <summary>
        /// Writes a device's log batch to both the developer log and the studio console, prefixed
        /// with the device name.
        /// </summary>
        public static void MqttlogsSubscription(MqttApplicationMessageReceivedEventArgs msg)
        {
            var str = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
            var obj = JsonHelper.DeserializeObject(str);
            // senderId, log={text, ts, level}
            if (obj.ContainsKey("senderId") && obj.ContainsKey("logs"))
            {
                var id = obj["senderId"].ToString();
                // Falls back to the raw sender ID when no known device matches it.
                var name = id;
                foreach(var device in MqttDevices)
                {
                    if (device.ID == id)
                    {
                        name = device.Name;
                        break;
                    }
                }
                // Each entry in logs must be a dictionary with ts, level and text keys.
                var logs = (obj["logs"] as ArrayList).ToArray(typeof(object)) as object[];
                foreach (Dictionary<string, object> log in logs)
                {
                    var ts = log["ts"].ToString();
                    var level = log["level"].ToString();
                    var text = log["text"].ToString();
                    // Lines come out as "name :: level :: text".
                    var toLog = $"{name} :: {level} :: {text}";
                    Log.WriteLine(eLog.Developer, toLog);
                    StudioConsole.WriteLine(toLog);
                }
            }
        }
        /// <summary>
        /// Queues a start-game request: each pair of URL and device pushed to MqttStarts is one
        /// pending start, and logging is enabled on that device.
        /// </summary>
        public static void MqttstartGameSubscription(MqttApplicationMessageReceivedEventArgs msg)
        {
            var str = Encoding.UTF8.GetString(msg?.ApplicationMessage?.Payload ?? ReadOnlySequence<byte>.Empty);
            var obj = JsonHelper.DeserializeObject(str);
            // senderId, url
            if (obj.ContainsKey("senderId") && obj.ContainsKey("url"))
            {
                var senderId = obj["senderId"].ToString();
                var url = obj["url"].ToString();
                // The topic segment before the last one picks the target. Example:
                // "T/all/startGame" has its last slash before "startGame" and the previous one
                // before "all", so toSlash is "all".
                var topic = msg.ApplicationMessage.Topic;
                int lastSlash = topic.LastIndexOf('/');
                int prevSlash = topic.LastIndexOf('/', lastSlash - 1);
                var toSlash = topic.Substring(prevSlash + 1, lastSlash - (prevSlash + 1));
                // "all" targets every known device; any other segment targets only the sending
                // device.
                if (toSlash == "all")
                {
                    foreach (var device in MqttDevices)
                    {
                        IDE.MqttStarts.Push(new KeyValuePair<string, MqttClientDevice>(url, device));
                        // Logging is enabled with the device's current OutputFlag value.
                        device.EnableLogging(device.OutputFlag); // 0 or 1 is irrelevant, just enable it ? Just enable it!
                    }
                }
                else
                {
                    var device = MqttDevices.FirstOrDefault(a => a.ID == senderId);
                    // An unknown sender is skipped without queuing a start, though the request is
                    // still logged below.
                    if (device != null)
                    {
                        device.EnableLogging(device.OutputFlag); // 0 or 1 is irrelevant, just enable it ? Just enable it!
                        IDE.MqttStarts.Push(new KeyValuePair<string, MqttClientDevice>(url, device));
                    }
                }
                Log.WriteLine(eLog.Developer, "MQTT - startGame: senderId=" + senderId + ", url=" + url);
            }
        }
        /// <summary>
        /// Subscribes to a topic and records its handler in MqttSubscriptions for the message
        /// router in MqttInitialise. Nothing is subscribed or recorded when the client is not
        /// connected.
        /// </summary>
        static void MqttSubscribe(string _topic, Action<MqttApplicationMessageReceivedEventArgs> _action)
        {
            if (MqttClient.IsConnected)
            { 
                MqttClient.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(_topic).Build())
                .ContinueWith(t => {
                    // A trailing "/#" wildcard is cut off to form the prefix key. Example:
                    // "T/event/#" becomes "T/event", while "T/hello" stays as it is.
                    var key = _topic.EndsWith("/#") ? _topic.Substring(0, _topic.Length - 2) : _topic;
                    // We keep track of subs with actions
                    MqttSubscriptions.AddOrUpdate(key, _action, (key, oldValue) => _action);
                    Log.WriteLine(eLog.Developer, string.Format("MQTT - Subscribed to {0} with {1}", _topic, key));
                })
                .ContinueWith(task => {
                    Log.WriteLine(eLog.Developer, "MqttSubscribe : Exception : {0}", task.Exception);
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        /// <summary>
        /// Builds a short-lived self-signed localhost certificate carrying the given enhanced key
        /// usage OID, returned with its private key.
        /// </summary>
        static X509Certificate2 CreateSelfSignedCertificate(string oid)
        {
            // https://stackoverflow.com/questions/42744577/how-to-generate-a-valid-self-signed-server-certificate-using-net-core

            var builder = new SubjectAlternativeNameBuilder();
            // Subject alternative names cover IPv4 and IPv6 loopback and the name localhost.
            builder.AddIpAddress(IPAddress.Loopback);
            builder.AddIpAddress(IPAddress.IPv6Loopback);
            builder.AddDnsName("localhost");

            using (var rsa = RSA.Create())
            {
                // RSA key signed with SHA-512 and PKCS#1 padding; the key size is whatever
                // RSA.Create picks by default.
                var request = new CertificateRequest(
                    "CN=localhost",
                    rsa,
                    HashAlgorithmName.SHA512,
                    RSASignaturePadding.Pkcs1);

                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature,
                    false));

                // The enhanced key usage holds just the one OID passed in and is marked
                // non-critical.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection
                    {
                    new Oid(oid)
                    },
                    false));

                request.CertificateExtensions.Add(builder.Build());

                // Valid from ten minutes before creation to ten minutes after, a twenty-minute
                // window.
                var certificate = request.CreateSelfSigned(
                    DateTimeOffset.Now.AddMinutes(-10),
                    DateTimeOffset.Now.AddMinutes(10));

                using (certificate)
                {
                    // Exporting to PFX and re-importing gives a certificate that carries its
                    // private key separately from the RSA instance disposed when the using block
                    // ends.
                    return new X509Certificate2(certificate.Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.UserKeySet);
                }
            }
        }

        /// <summary>
        /// Returns the IPv4 address of the interface the OS would use for outbound traffic, or
        /// "localhost" if that can't be found.
        /// </summary>
        public static string GetLocalIP()
        {
            string localIP = "localhost";
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                {
                    // Connecting a UDP socket sends no packets; it only makes the OS pick a route
                    // and bind a local endpoint, whose address is then read.
                    socket.Connect("8.8.8.8", 65530);
                    var endpoint = (socket.LocalEndPoint as IPEndPoint);
                    localIP = endpoint.Address.ToString();
                }
            }
            catch (Exception) { }
            // Any exception leaves the "localhost" default in place.
            return localIP;
        }

        static void AddVerifySystemFontChangedAfterLoadCommand()
        {
            // Registers VerifySystemFontChangedAfterLoad under "ide_loaded".
            Cmd.add(VerifySystemFontChangedAfterLoad, "ide_loaded", "", "Check if a system font changed during startup");
        }

        static void VerifySystemFontChangedAfterLoad()
        {
        }

        /// <summary>
        /// Rebuilds the font list first, then raises OnSystemFontsUpdated, so listeners see the
        /// reloaded fonts.
        /// </summary>
        static void UserUpdateSystemFonts()
        {
            // rebuild font files
            FontManager.ReloadFontList();

            // throw event
            OnSystemFontsUpdated.Throw();
        }

        /// <summary>
        /// Logs each command-line argument on its own line under a heading; a null array logs
        /// nothing.
        /// </summary>
        private static void LogCommandLineArgs(string[] _args)
        {
            if (_args != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Command line arguments:");

                for (var i = 0; i < _args.Length; i++)
                {
                    sb.Append($"\n{_args[i]}");
                }

                Log.WriteLine(eLog.Developer, sb.ToString());
            }
        }

        #endregion

    }
}
