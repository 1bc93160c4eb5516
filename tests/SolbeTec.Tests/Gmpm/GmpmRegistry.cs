/*
 * Supports the gmpm tests. GmpmRun locates the repository and runs the built gmpm.dll through
 * dotnet, capturing its output. GmpmRegistry is an xUnit collection fixture: it finds or installs
 * verdaccio once per process, starts it on a free loopback port, creates a user, and writes an
 * npmrc with that user's token. It then publishes the seed packages with gmpm itself. RegistryFact
 * skips its test when no verdaccio is available, and the fixture then starts nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SolbeTec.Tests.Gmpm
{
    /// <summary>
    /// Runs the gmpm program (the built gmpm.dll beside the tests) and finds the repository's files.
    /// </summary>
    public static class GmpmRun
    {
        /// <summary>
        /// Walks up from the test binaries' folder to the nearest folder holding SolbeTec.sln.
        /// </summary>
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "SolbeTec.sln")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        public static string NewTempDir()
        {
            // The "N" format gives 32 hex digits without dashes, so every call gets a fresh folder
            // under gmpm-tests.
            string dir = Path.Combine(Path.GetTempPath(), "gmpm-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Each argument goes into ArgumentList, so no quoting is needed. Standard output and
        /// standard error are merged into one buffer in arrival order.
        /// </summary>
        public static (int exit, string output) Run(string workDir, IDictionary<string, string> env, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "gmpm.dll"));
            foreach (var a in args)
            {
                info.ArgumentList.Add(a);
            }
            // A null env leaves the child with only the inherited environment. Given entries
            // override inherited ones.
            foreach (var e in env ?? new Dictionary<string, string>())
            {
                info.Environment[e.Key] = e.Value;
            }
            var output = new StringBuilder();
            using var proc = new Process { StartInfo = info };
            // The two handlers can run on different threads, hence the lock around the shared
            // builder.
            proc.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            proc.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // After 180000 ms (three minutes), the whole process tree is killed.
            if (!proc.WaitForExit(180000))
            {
                proc.Kill(true);
            }
            // The untimed WaitForExit also waits for the redirected streams to finish, so the
            // output read after it is complete.
            proc.WaitForExit();
            return (proc.ExitCode, output.ToString());
        }
    }

    /// <summary>
    /// A fact that needs the local npm registry (verdaccio); skipped only when verdaccio can't be installed.
    /// </summary>
    public sealed class RegistryFactAttribute : FactAttribute
    {
        /// <summary>
        /// Reading Verdaccio.Value here runs the find-or-install step the first time any registry
        /// test is discovered.
        /// </summary>
        public RegistryFactAttribute()
        {
            if (GmpmRegistry.Verdaccio.Value == null)
            {
                Skip = "verdaccio is not installed and could not be installed with npm";
            }
        }
    }

    /// <summary>
    /// Both registry test classes name this collection, so they share one GmpmRegistry and do not
    /// run in parallel with each other.
    /// </summary>
    [CollectionDefinition("gmpm registry")]
    public class GmpmRegistryCollection : ICollectionFixture<GmpmRegistry> { }

    /// <summary>
    /// A verdaccio registry on 127.0.0.1 with a user, and the packages gmpm itself published there:
    /// @gm/world 2.0.1 (to libs/world), @gm/hello-linux 1.2.5 (to libs/hello, needs @gm/world ^2.0.0)
    /// and @gm/escape 1.0.0 (whose destination lies outside the install folder).
    /// </summary>
    public sealed class GmpmRegistry : IDisposable
    {
        public const string User = "gmpm";
        public const string Password = "gmpm-secret";

        /// <summary>
        /// Lazy runs the lookup once per process and shares the result between the attribute and
        /// the fixture. Null means no verdaccio.
        /// </summary>
        public static readonly Lazy<string> Verdaccio = new Lazy<string>(FindOrInstallVerdaccio);

        public string Url { get; }
        public string Root { get; }
        public Dictionary<string, string> Env { get; } = new Dictionary<string, string>();
        private readonly Process m_server;

        // .ci/run installs verdaccio there; a run without it installs it the same way.
        private static string FindOrInstallVerdaccio()
        {
            // GMPM_VERDACCIO_HOME overrides the default folder .cache/solbetec-verdaccio in the
            // user's profile.
            string home = Environment.GetEnvironmentVariable("GMPM_VERDACCIO_HOME");
            if (string.IsNullOrEmpty(home))
            {
                home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "solbetec-verdaccio");
            }
            string bin = Path.Combine(home, "node_modules", ".bin", "verdaccio");
            if (!File.Exists(bin))
            {
                try
                {
                    Directory.CreateDirectory(home);
                    // --prefix . installs into home itself, which puts the executable at
                    // node_modules/.bin/verdaccio.
                    using var npm = Process.Start(new ProcessStartInfo("npm", "install --no-audit --no-fund --prefix . verdaccio@6.8.0") { WorkingDirectory = home, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                    // Both pipes are drained asynchronously so npm cannot stall on a full pipe.
                    // The text itself is discarded.
                    npm.StandardOutput.ReadToEndAsync();
                    npm.StandardError.ReadToEndAsync();
                    // The install gets at most 300000 ms (five minutes).
                    npm.WaitForExit(300000);
                }
                catch (Exception)
                {
                    // For example, npm is not on the path, so starting it throws.
                    return null;
                }
            }
            // Checked again, because a failed or timed-out install leaves no executable.
            return File.Exists(bin) ? bin : null;
        }

        public GmpmRegistry()
        {
            // Root is created even without verdaccio, so Dispose always has a folder to delete.
            Root = GmpmRun.NewTempDir();
            if (Verdaccio.Value == null)
            {
                // Url and m_server stay null. The registry tests are skipped in this case.
                return;
            }

            // Port 0 makes the system choose a free port. The listener is stopped so verdaccio can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/";

            // There are no uplinks, so nothing is fetched from the public registry. Anyone may
            // read, and only logged-in users may publish.
            File.WriteAllText(Path.Combine(Root, "config.yaml"),
                "storage: ./storage\nauth:\n  htpasswd:\n    file: ./htpasswd\nuplinks: {}\npackages:\n  '**':\n    access: $all\n    publish: $authenticated\nlog: { type: stdout, format: pretty, level: warn }\n");
            var info = new ProcessStartInfo(Verdaccio.Value) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add("--config");
            info.ArgumentList.Add(Path.Combine(Root, "config.yaml"));
            info.ArgumentList.Add("--listen");
            info.ArgumentList.Add($"127.0.0.1:{port}");
            m_server = Process.Start(info);
            // Reading both streams keeps the server from blocking on full pipes.
            m_server.BeginOutputReadLine();
            m_server.BeginErrorReadLine();

            using var http = new HttpClient();
            // Pings every 500 ms. The filter catches failures only while i < 120, so the failure
            // on the 121st attempt, about a minute in, propagates and the fixture fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    http.GetStringAsync(Url + "-/ping").Wait();
                    break;
                }
                catch (Exception) when (i < 120)
                {
                    Thread.Sleep(500);
                }
            }

            // a user for publishing, through npm's login document
            var login = new StringContent($"{{\"name\":\"{User}\",\"password\":\"{Password}\"}}", Encoding.UTF8, "application/json");
            // A PUT of npm's user document to the org.couchdb.user path creates the user, and the
            // JSON answer carries its token.
            string answer = http.PutAsync(Url + "-/user/org.couchdb.user:" + User, login).Result.Content.ReadAsStringAsync().Result;
            string token = Newtonsoft.Json.Linq.JObject.Parse(answer)["token"].ToString();
            // The token is keyed by host and port, as npmrc expects. The npm cache also lives
            // under Root, so it is deleted with everything else.
            File.WriteAllText(Path.Combine(Root, "npmrc"), $"//127.0.0.1:{port}/:_authToken={token}\n");
            Env["NPM_CONFIG_USERCONFIG"] = Path.Combine(Root, "npmrc");
            Env["NPM_CONFIG_CACHE"] = Path.Combine(Root, "npm-cache");

            string src = Path.Combine(Root, "src");
            WritePackage(src, "world", "{ \"name\": \"@gm/world\", \"version\": \"{MAJOR_VERSION}.{MINOR_VERSION}.{PATCH_VERSION}\", \"gm\": { \"destination\": \"libs/world\" } }");
            WritePackage(src, "hello", "{ \"name\": \"@gm/hello-{PLATFORM_LOWER}\", \"version\": \"1.2.{PATCH_VERSION}\", \"gm\": { \"destination\": \"libs/hello\" }, \"dependencies\": { \"@gm/world\": \"^2.0.0\" } }");
            WritePackage(src, "escape", "{ \"name\": \"@gm/escape\", \"version\": \"1.0.0\", \"gm\": { \"destination\": \"../escaped\" } }");
            // World gets 2.0.1 from its entry. Hello gets 1.2.5 from --patch-version=5 and the
            // name @gm/hello-linux from --platform=Linux. The # line must be accepted as a
            // comment.
            File.WriteAllText(Path.Combine(src, "packages.txt"),
                "# packages\nworld.json world major-version=2 minor-version=0 patch-version=1\nhello.json hello\nescape.json escape\n");
            var (exit, output) = Publish(src, "packages.txt", "--platform=Linux", "--patch-version=5");
            Assert.True(exit == 0, output);
        }

        /// <summary>
        /// Creates a source folder holding name.txt with the text "name data", and the package JSON
        /// template as name.json beside the folder. The install tests read that data text back.
        /// </summary>
        public static void WritePackage(string src, string name, string packageJson)
        {
            Directory.CreateDirectory(Path.Combine(src, name));
            File.WriteAllText(Path.Combine(src, name, name + ".txt"), name + " data");
            File.WriteAllText(Path.Combine(src, name + ".json"), packageJson);
        }

        public (int exit, string output) Publish(string dir, string list, params string[] options)
        {
            // Options come before the list file, which is always the last argument.
            var args = new List<string> { "-p", "--reg=" + Url };
            args.AddRange(options);
            args.Add(list);
            return GmpmRun.Run(dir, Env, args.ToArray());
        }

        /// <summary>
        /// Writes a project package.json needing the given dependency and installs it with gmpm -i into project/out.
        /// </summary>
        public (int exit, string output, string project) Install(string dependencies, string project = null)
        {
            // The dependencies text is spliced unescaped into the JSON, so callers pass quoted
            // "name": "range" pairs or an empty string.
            project ??= GmpmRun.NewTempDir();
            File.WriteAllText(Path.Combine(project, "package.json"), "{ \"name\": \"proj\", \"version\": \"1.0.0\", \"dependencies\": { " + dependencies + " } }");
            var (exit, output) = GmpmRun.Run(project, Env, "-i", "--reg=" + Url, "--platform=Linux", "--of=" + Path.Combine(project, "out"), Path.Combine(project, "package.json"));
            return (exit, output, project);
        }

        /// <summary>
        /// Kills the server and its children, then removes Root. An IOException from files still in
        /// use is ignored.
        /// </summary>
        public void Dispose()
        {
            if (m_server != null && !m_server.HasExited)
            {
                m_server.Kill(true);
                m_server.WaitForExit();
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
