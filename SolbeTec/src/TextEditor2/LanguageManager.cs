/*
 * Keeps a registry of language server clients keyed by grammar scope, built from `*.lspConfig`
 * files found in the built-in servers folder and in package install folders, and routes what those
 * servers publish back into the editor. Each config found becomes an LspClient. CycleClients
 * registers it under its scopes, shuts down any client it displaces, starts it and hooks its
 * unexpected exit to RebootClient. Diagnostics arrive as file paths, are mapped to project
 * resources through ResolveAssetFromPath and its path cache, and are stored per resource before
 * listeners hear of them. Notifications and work-progress events raised off the main thread wait
 * for the next layout pass.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json;
using SolbeTec.Resources;
using SolbeTec.User.Notifications;
using SolbeTec.Core.Utils;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using SolbeTec.GUI;
using SolbeTec.FileAPI;
using SolbeTec.Packages;
using SolbeTec.User;
using SolbeTec.Core;
using SolbeTec.DnD.Arguments;
using Core.CoreOS.FileAPI;

namespace SolbeTec.TextEditor2;

public static class LanguageManager
{
	public delegate void OnPublishDiagnosticsEvent(string sourceFile, IReadOnlyList<DocumentDiagnostic> diagnostics);
	/// <summary>
	/// Raised by DispatchPublishDiagnostics with the stored list for the file; that list object is
	/// cleared and refilled in place on the next publish for the same resource.
	/// </summary>
	public static WeakEventStruct<OnPublishDiagnosticsEvent> OnPublishDiagnostics = new WeakEventStruct<OnPublishDiagnosticsEvent>();

	public delegate void OnServerInitializedEvent(Process process);
	/// <summary>
	/// Raised by ProcessLanguageServer after its process starts, deferred to the window manager's
	/// next pre-process pass.
	/// </summary>
	public static WeakEventStruct<OnServerInitializedEvent> OnServerInitialized = new WeakEventStruct<OnServerInitializedEvent>();

	public delegate void OnWorkProgressCompleteEvent();
	public static WeakEventStruct<OnWorkProgressCompleteEvent> OnWorkProgressComplete = new WeakEventStruct<OnWorkProgressCompleteEvent>();

	/// <summary>
	/// Holds one list per resolved resource; entries stay until the project closes, even when a
	/// later publish for that resource is empty.
	/// </summary>
	public static Dictionary<ResourceBase, List<DocumentDiagnostic>> Diagnostics { get; } = new Dictionary<ResourceBase, List<DocumentDiagnostic>>();

	/// <summary>
	/// Keyed by grammar scope; one client can sit under several keys, which is why
	/// ShutdownAllClients visits Values.Distinct().
	/// </summary>
	private static readonly Dictionary<string, LspClient> Clients = new Dictionary<string, LspClient>();
	/// <summary>
	/// Maps a path, after the project directory is collapsed into its macro, to the resource it
	/// resolved to; only successful lookups are stored.
	/// </summary>
	private static readonly Dictionary<string, ResourceBase> pathCache = new Dictionary<string, ResourceBase>();

	public static void Initialize()
	{
		Log.WriteLine(Core.Utils.eLog.Developer, "LanguageManager - Initialize");

		// The cache and the diagnostics both refer to the closed project's resources, so both are
		// dropped with it.
		IDE.OnProjectClosed.DoEveryTime(() =>
		{
			pathCache.Clear();
			Diagnostics.Clear();
		});

		// Package servers live under the install directory's Languages folder and are searched
		// recursively; after an install, only the new package's scope folder is scanned.
		PackageManagerEvents.OnPackageManagerInitialised.DoEveryTime(async (installDir) =>
		{
			await InitialiseExternalLanguageClients(Core.Utils.RalvoVel.Combine(installDir, "Languages"));
		});

		PackageManagerEvents.OnPackageManagerInstallComplete.DoEveryTime(async (installDir, packageScopeSubdir) =>
		{
			await InitialiseExternalLanguageClients(Core.Utils.RalvoVel.Combine(installDir, packageScopeSubdir));
		});

		TargetManager.OnTargetChanged.DoEveryTime(() =>
		{
		});
	}

	/// <summary>
	/// Built-in servers load first, so a package server claiming the same scope replaces the
	/// built-in one in CycleClients.
	/// </summary>
	public static async Task InitialiseLanguageClients()
	{
		await InitializeStandardLanguageClients();

		if (!String.IsNullOrEmpty(PackageManagerEvents.InstallDir))
		{
			await InitialiseExternalLanguageClients(Core.Utils.RalvoVel.Combine(PackageManagerEvents.InstallDir, "Languages"));
		}
	}

	public static async Task InitializeStandardLanguageClients()
	{
		var lspConfigs = FindLanguageServers("TextEditor2/Servers", SearchOption.TopDirectoryOnly);
		await CycleClients(lspConfigs);
	}

	public static async Task InitialiseExternalLanguageClients(string languagePackagesDir)
	{
		var lspConfigs = FindLanguageServers(languagePackagesDir, SearchOption.AllDirectories);
		await CycleClients(lspConfigs);
	}

	public static async Task ShutdownAllClients()
	{
		foreach (var lspClient in Clients.Values.Distinct())
		{
			await lspClient.Shutdown();
		}
	}

	private static IReadOnlyList<LspClient> FindLanguageServers(string searchRoot, SearchOption searchOption)
	{
		var lspClients = new List<LspClient>();
		var configs = new List<(string Dir, LspConfig Config)>();

		// The directory listing and each file read are waited on synchronously, so every config is
		// parsed before any client is built.
		FileSystem.GetDirectoryEntries(searchRoot, "*.lspConfig", searchOption, (fsResult, extras) =>
		{
			var paths = (string[])fsResult;

			foreach (string path in paths)
			{
				FileSystem.ReadText(path, (content, extra2) =>
				{
					LspConfig config = JsonConvert.DeserializeObject<LspConfig>((string)content);
					configs.Add((Path.GetDirectoryName(path), config));
				}).wait();
			}
		}).wait();

		foreach ((string dir, LspConfig config) in configs)
		{
			Log.WriteLine(Core.Utils.eLog.Developer, "{0}", config);

			ILanguageProvider serverProvider;
			// Only the Process type yields a server; any other type throws, which ends the whole
			// search so none of the configs found are started.
			switch (config.Type)
			{
				case LspConfigLaunchType.Plugin:
					throw new NotImplementedException();

				case LspConfigLaunchType.Process:
					serverProvider = new ProcessLanguageServer(config, dir);
					break;

				default:
					throw new Exception($"Cannot initialize LSP Server '{config.Path}' for unknown type '{config.Type}'");
			}

			lspClients.Add(new LspClient(serverProvider));
		}

		return lspClients;
	}

	private static async Task CycleClients(IReadOnlyList<LspClient> clients)
	{
		foreach (LspClient client in clients)
		{
			foreach (string tmScope in client.GrammarScopes)
			{
				// A scope already held by another client is taken over: the old client is shut
				// down and its entry replaced, so the last config loaded for a scope wins.
				if (Clients.TryGetValue(tmScope, out LspClient originalClient))
				{
					await originalClient.Shutdown();
					Clients.Remove(tmScope);
				}

				// Registration comes before Initialize, so a client that fails to start stays in
				// the map; GetLspClientForTmScope skips it because it is not initialized.
				Clients.Add(tmScope, client);
			}

			try
			{
				await client.Initialize();

				// Awaiting StartNew waits only for the delegate to return, not for the server to
				// exit, so the loop goes on to the next client.
				await Task.Factory.StartNew(client.WaitForExitAsync, TaskCreationOptions.LongRunning)
				    .ConfigureAwait(false);

				// Reached only when Initialize succeeded, so a client that failed to start is
				// never rebooted.
				client.OnUnexpectedExit.DoEveryTime(RebootClient);
			}
			catch (Exception e)
			{
				ShowNotification(MessageType.Error, "Initialization Failure - " + e.Message);
				Log.WriteLine(Core.Utils.eLog.Critical, "LSP Initialization Failure - " + e.Message);
			}
		}
	}

	private static async void RebootClient(LspClient client)
	{
		//	WARN:	This is a bit of a hack, not sure how comprehensive this is.
		await client.Shutdown();
		await client.Initialize();

		await Task.Factory.StartNew(client.WaitForExitAsync, TaskCreationOptions.LongRunning).ConfigureAwait(false);

		// The restarted server knows none of the open documents, so each document open in the
		// editor is sent to it again.
		foreach (Document document in DocumentManager.GetOpenDocuments())
		{
			document.ReopenDocumentOnServer();
		}

		ShowNotification(MessageType.Info, $"Language Server '{client.LspConfig.Name}' has been restarted after stopping unexpectedly.");
	}

	internal static void DispatchPublishDiagnostics(string sourceFile, IReadOnlyList<DocumentDiagnostic> newDiagnostics)
	{
		ResourceBase assetForPath = ResolveAssetFromPath(sourceFile);
		if (assetForPath == null) return;

		bool isNewOrChanged;

		// A resource seen for the first time raises the event only if it has at least one
		// diagnostic; an empty first publish just stores an empty list.
		if (!Diagnostics.TryGetValue(assetForPath, out var diagnostics))
		{
			diagnostics = new List<DocumentDiagnostic>(newDiagnostics.Count);
			Diagnostics.Add(assetForPath, diagnostics);

			isNewOrChanged = newDiagnostics.Count > 0;
		}
		else
		{
			// Only a change in count raises the event: going from 3 diagnostics to 0 notifies, but
			// replacing 3 with 3 different ones updates the stored list without notifying.
			isNewOrChanged = !(diagnostics.Count == newDiagnostics.Count);
			diagnostics.Clear();
		}

		diagnostics.AddRange(newDiagnostics);

		if (isNewOrChanged)
		{
			OnPublishDiagnostics.Throw(sourceFile, diagnostics);
		}
	}

	public static LspClient GetLspClientForTmScope(string grammarScope)
	{
		// The lookup key is lower-cased, so only scopes registered in lower case can match; a
		// null, empty, unknown or uninitialized scope gives null.
		grammarScope = grammarScope?.ToLowerInvariant();
		if (String.IsNullOrEmpty(grammarScope)) return null;

		if (!Clients.TryGetValue(grammarScope, out LspClient result))
			return null;

		if (!result.IsInitialized)
			return null;

		return result;
	}

	/// <summary>
	/// If the provided path starts with a drive letter immediately followed by a colon (i.e. `${project_dir}` is Windows style), this method will
	/// replace 'project_dir' with the absolute path of the intended project, otherwise it will add 'project_dir' as the path root.
	///
	/// The path will be expanded and the path separators replaced to match the platform of the current IDE executable.
	/// </summary>
	/// <param name="path">The project relative path to expand to the previously opened project path.</param>
	/// <returns>A full path based on the previously opened project.</returns>
	/// <exception cref="Exception">If the previously opened project hasn't yet been loaded, this method will fail.</exception>
	public static string ResolveFullPathFromProjectRelativePath(string path)
	{
		if (path == null)
		{
			return null;
		}

		// For example, "c:/proj/a.gml" becomes "C:/proj/a.gml" before collapsing; a path with an
		// upper-case drive letter or no drive letter is left alone.
		if (path.Length > 2 && char.IsLower(path[0]) && path[1] == ':') //	Probably a ${project_dir} Windows path made at runtime.
		{
			var driveLetterUpper = char.ToUpperInvariant(path[0]);
			path = driveLetterUpper + path.Substring(1);
		}

		path = MacroExpansion.Collapse("project_dir", path);
		if (!path.StartsWith("${project_dir}"))
		{
			path = Core.Utils.RalvoVel.Combine("${project_dir}", path);
		}

		path = Core.Utils.MacroExpansion.Expand(path);
		path = FileSystem.PlatformSafePath(path);

		return path;
	}

	public static ResourceBase ResolveAssetFromPath(string path)
	{
		if (ProjectInfo.Current == null) return null;
		if (string.IsNullOrEmpty(path)) return null;


		path = RalvoVel.GetFullPath(path);
		path = Core.Utils.MacroExpansion.Collapse("project_dir", path, true);

		if (pathCache.TryGetValue(path, out ResourceBase value))
			return value;

		// For example, "${project_dir}/scripts/scr_a/scr_a.gml" splits into four parts: index 2,
		// "scr_a", is the resource name and index 3, "scr_a.gml", is the file. A path with fewer
		// than four parts can't name a resource.
		string[] pathSplit = path.Split('/', '\\');
		if (pathSplit.Length < 4) return null;

		string resourceName = pathSplit[2];
		string fileName = pathSplit[3];

		var resource = ProjectInfo.Current.FindResourceByName(resourceName);
		var slowIsh = resource as IProvideText;
		ResourceBase result = null;
		if (slowIsh != null)
		{
			// When segment 4 is "dnd-hash", the first four segments rebuilt form the resource's
			// own document path, and segment 5 without its extension names the action, so the
			// matched resource is wrapped in a GMDnDAction.
			if (pathSplit.Length >= 6 && pathSplit[4] == "dnd-hash")
			{
				string[] subAssetSplit = new string[4];
				Array.Copy(pathSplit, subAssetSplit, subAssetSplit.Length);
				string subAssetPath = RalvoVel.Combine(subAssetSplit);
				string actionName = RalvoVel.GetFileNameWithoutExtension(pathSplit[5]);

				result = slowIsh.DocumentLinks.FirstOrDefault(x => IsDocumentPathEqual(x.Path, subAssetPath))?.Resource;
				result = result == null ? null : new GMDnDAction(result, actionName);
			}
			else
			{
				result = slowIsh.DocumentLinks.FirstOrDefault(x => IsDocumentPathEqual(x.Path, path))?.Resource;
			}
		}

		// Fallback when no document link matches: a file named after its resource with ".yy", such
		// as "scr_a/scr_a.yy", resolves to the resource itself.
		if (result == null && resource != null && fileName.EndsWith(".yy") && RalvoVel.GetFileNameWithoutExtension(fileName) == resourceName)
		{
			result = resource;
		}

		if (result != null)
		{
			// Null results are not cached, so an unresolved path is looked up in full on every
			// call.
			pathCache[path] = result;
		}

		return result;
	}

	/// <summary>
	/// A relative path without the macro is joined to the project's resource folder; otherwise the
	/// macro is replaced by that folder. Both paths are then made platform-safe and compared
	/// ignoring case. This needs ProjectInfo.Current, which ResolveAssetFromPath checks before
	/// calling.
	/// </summary>
	private static bool IsDocumentPathEqual(string path1, string path2)
	{
		if (path1 == null && path2 == null) return true;
		if (path1 == null) return false;
		if (path2 == null) return false;

		string projectDir = ProjectInfo.Current.pathToResourceFolder;

		if (!Path.IsPathRooted(path1) && !path1.StartsWith("${project_dir}"))
			path1 = Path.Combine(projectDir, path1);
		else
			path1 = path1.Replace("${project_dir}", projectDir);

		if (!Path.IsPathRooted(path2) && !path2.StartsWith("${project_dir}"))
			path2 = Path.Combine(projectDir, path2);
		else
			path2 = path2.Replace("${project_dir}", projectDir);

		path1 = FileSystem.PlatformSafePath(path1);
		path2 = FileSystem.PlatformSafePath(path2);

		return string.Equals(path1, path2, StringComparison.OrdinalIgnoreCase);
	}

	internal static void ShowNotification(MessageType type, string message)
	{
		Notification notifcation =
			NotificationManager.CreateNotification($"LanguageServerMessage_{type.ToString()}", message);
		
		// Off the main thread, the notification is added by a one-shot handler on the next layout
		// pass instead of at once.
		if (IDE.IsMainThread)
			NotificationManager.AddNotification(notifcation);
		else
			WindowManager.OnPostLayout.DoOnce(() => NotificationManager.AddNotification(notifcation));
	}

	public static void DispatchWorkProgressComplete()
	{
		// Uses the same main-thread hand-off as ShowNotification.
		if (IDE.IsMainThread)
			OnWorkProgressComplete.Throw();
		else
			WindowManager.OnPostLayout.DoOnce(() => OnWorkProgressComplete.Throw());
	}
}
