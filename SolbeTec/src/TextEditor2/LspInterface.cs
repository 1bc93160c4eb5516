/*
 * Writes the helper files a language server needs into the opened project: files copied into the
 * workspace root, and one file per resource rendered from a template and placed next to that
 * resource's source. Nothing is written until a document in one of the config's scopes opens.
 * CheckInitialisation then compares a "<Name>.ver" file in the workspace root with the config
 * version and, if the file is older or missing, copies the workspace files and renders templates
 * for every resource. After that, resource add, rename and remove events keep the per-resource
 * files in step until the workspace closes and the flag drops.
 */
using System;
using System.Linq;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System.IO;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.TextEditor2
{
	//	HACK!
	//	The way the files jump around with "Save As" makes this a nightmare to track.
	//	I'm fully aware of the issue and am accepting it for now.
	//	With LSP later versions, custom solutions might be capable of solving this though.

	public sealed class LspInterface
	{
		/// <summary>
		/// Lists all files in the config's template folder; it stays null when the config names no
		/// such folder, which turns per-resource files off.
		/// </summary>
		private string[] templateFilepaths;

		private string defaultAssetTemplateFilepath;
		
		private LspClient LspClient { get; set; }

		private LspConfig LspConfig { get; set; }

		internal bool Initialised { get; private set; }

		internal LspInterface(LspClient lspClient, LspConfig lspConfig)
		{
			this.LspClient = lspClient;
			this.LspConfig = lspConfig;

			if (!string.IsNullOrEmpty(this.LspConfig.AssetsResourceTemplatesDir))
			{
				var dirName = FileSystem.PlatformSafePath(RalvoVel.Combine(this.LspClient.ProviderRootDir, this.LspConfig.AssetsResourceTemplatesDir));

				this.templateFilepaths = Directory.GetFiles(dirName);
				foreach (var filepath in templateFilepaths)
				{
					// The first template whose name contains "GMAsset" is the fallback for
					// resource types with no template of their own.
					if (RalvoVel.GetFileNameWithoutExtension(filepath).Contains("GMAsset"))
					{
						this.defaultAssetTemplateFilepath = filepath;
						break;
					}
				}
			}
		}

		internal void OnWorkspaceOpened(GMProject project, WorkspaceFolder openWorkspace)
		{
		}

		internal void OnWorkspaceClosed(WorkspaceFolder openWorkspace)
		{
			// Cleared so that resource events are ignored and the next document open runs the
			// version check again.
			Initialised = false;
		}

		internal void OnResourceAdded(ResourceBase res)
		{
			if (!Initialised) return;
			AddLanguageServerFilesForResource(res);
		}

		internal void OnResourceNameChanged(ResourceBase res, string oldSourcePath, string newSourcePath)
		{
			if (!Initialised) return;

			// The stale file is named after the old resource name but looked for in the new source
			// path's folder; a fresh file is then written under the new name.
			RemoveLanguageServerFileForResource(newSourcePath, Path.GetFileNameWithoutExtension(oldSourcePath));
			AddLanguageServerFilesForResource(res);
		}

		internal void OnResourceRemoved(ResourceBase res)
		{
			if (!Initialised) return;
			RemoveLanguageServerFileForResource(res);
		}

		internal void OnDocumentOpened(GMProject project, string grammarScope)
		{
			CheckInitialisation(project, grammarScope);
		}

		private void CheckInitialisation(GMProject project, string grammarScope)
		{
			if (Initialised) return;

			// These early returns leave Initialised false, so the checks run again on each
			// document open.
			if (!this.LspConfig.Scopes.Contains(grammarScope))
				return;

			if (string.IsNullOrEmpty(this.LspConfig.Name))
				return;

			if (templateFilepaths == null && this.LspConfig.CopyToProjectRoot == null)
				return;

			// The root is the directory part of the workspace folder's file-system path, and the
			// version file sits there.
			var workspaceRoot = RalvoVel.GetDirectoryName(this.LspClient.OpenWorkspace.Uri.GetFileSystemPath());
			var lspConfigVersionFilepath = RalvoVel.Combine(workspaceRoot, this.LspConfig.Name + ".ver");

			if (RequiresVersionUpdate(lspConfigVersionFilepath))
			{
				AddProjectWorkspaceFiles(workspaceRoot);
				AddLanguageServerFilesForResources(project);

				// With no config version no .ver file is written, so the update runs again the
				// next time this check runs.
				if (this.LspConfig.Version != null)
					File.WriteAllText(lspConfigVersionFilepath, this.LspConfig.Version.ToString());
			}

			Initialised = true;
		}

		/// <summary>
		/// A missing file means update, and a present file with no config version means no update.
		/// Otherwise, config 1.3 against a file holding "1.2" updates, but against "1.3" it does
		/// not. Version.Parse throws if the file content is not a version.
		/// </summary>
		private bool RequiresVersionUpdate(string lspConfigVersionFilepath)
		{
			bool result = true;

			if (File.Exists(lspConfigVersionFilepath))
			{
				result = false;

				if (this.LspConfig.Version != null)
				{
					var version = Version.Parse(File.ReadAllText(lspConfigVersionFilepath));
					if (this.LspConfig.Version > version)
					{
						result = true;
					}
				}
			}

			return result;
		}

		private void AddProjectWorkspaceFiles(string workspaceRoot)
		{
			if (this.LspClient.ProviderRootDir == null) return;
			if (this.LspConfig.CopyToProjectRoot == null) return;

			string lspRootDir = this.LspClient.ProviderRootDir;

			// Each listed file is copied flat into the root under its own file name, overwriting
			// any existing copy; listed files that don't exist are skipped.
			foreach (var sourcePath in this.LspConfig.CopyToProjectRoot)
			{
				var sourcePathAbsolute = FileSystem.PlatformSafePath(RalvoVel.Combine(lspRootDir, sourcePath));
				if (File.Exists(sourcePathAbsolute))
				{
					var destPath = RalvoVel.Combine(workspaceRoot,RalvoVel.GetFileName(sourcePathAbsolute));
					File.Copy(sourcePathAbsolute, destPath, true);
				}
			}
		}

		private void AddLanguageServerFilesForResources(GMProject project)
		{
			foreach (ResourceBase res in project.GetResources(ContainerSorting.None, true))
			{
				AddLanguageServerFilesForResource(res);
			}
		}

		private void AddLanguageServerFilesForResource(ResourceBase res)
		{
			if (templateFilepaths == null) return;

			// A null whitelist allows every resource type; resources that are not primary are
			// skipped.
			if (this.LspConfig.AssetsResourceTypeWhitelist != null && !this.LspConfig.AssetsResourceTypeWhitelist.Contains(res.resourceType))
				return;

			if (!res.IsPrimary)
			{
				return;
			}

			string sourceRelative = Core.Utils.RalvoVel.Combine(res.GetDirectory(), res.GetPath());
			string sourcePath = LanguageManager.ResolveFullPathFromProjectRelativePath(sourceRelative);

			// The first template whose name contains the resource type wins, in the order
			// Directory.GetFiles returned them; for type "GMScript" a template named
			// "GMScript.txt" would match.
			foreach (var filepath in templateFilepaths)
			{
				if (RalvoVel.GetFileNameWithoutExtension(filepath).Contains(res.resourceType))
				{
					CreateLanguageServerResourceFile(res, filepath, sourcePath);
					return;
				}
			}

			if (this.defaultAssetTemplateFilepath != null)
			{
				CreateLanguageServerResourceFile(res, this.defaultAssetTemplateFilepath, sourcePath);
			}
		}

		private void CreateLanguageServerResourceFile(ResourceBase res, string templateFilepath, string sourcePath)
		{
			string templateContent = File.ReadAllText(templateFilepath);

			templateContent = templateContent.Replace("${name}", res.name);
			templateContent = templateContent.Replace("${type}", res.resourceType);

			// Only ${name} is replaced in the file name. The file lands in the folder of the
			// resource's source path, which is created if missing.
			string templateFilenameConverted = this.LspConfig.AssetsResourceTemplateFilename.Replace("${name}", res.name); //	Just in case the name has changed.
			string destFilepath = Core.Utils.RalvoVel.Combine(RalvoVel.GetDirectoryName(sourcePath), templateFilenameConverted);

			Directory.CreateDirectory(Path.GetDirectoryName(sourcePath));
			File.WriteAllText(destFilepath, templateContent);
		}

		private void RemoveLanguageServerFileForResource(ResourceBase res)
		{
			string sourceRelative = Core.Utils.RalvoVel.Combine(res.GetDirectory(), res.GetPath());
			string sourcePath = LanguageManager.ResolveFullPathFromProjectRelativePath(sourceRelative);

			RemoveLanguageServerFileForResource(sourcePath, res.name);
		}

		private void RemoveLanguageServerFileForResource(string sourcePath, string resName)
		{
			// With no filename pattern no per-resource files were written, so there is nothing to
			// delete.
			if (this.LspConfig.AssetsResourceTemplateFilename == null)
				return;

			string templateFilenameConverted = this.LspConfig.AssetsResourceTemplateFilename.Replace("${name}", resName);
			string destFilepath = Core.Utils.RalvoVel.Combine(RalvoVel.GetDirectoryName(sourcePath), templateFilenameConverted);

			if (File.Exists(destFilepath))
			{
				File.Delete(destFilepath);
			}
		}
	}
}
