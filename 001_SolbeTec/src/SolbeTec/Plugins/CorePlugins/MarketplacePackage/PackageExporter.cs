/*
 * Builds a marketplace asset package from the open project, then either saves it as a local .yymps
 * file or uploads it as a new version of an existing store asset. CreatePackage checks the
 * certificate and publisher account, and ShowPackageSelector opens a tab whose OK button saves the
 * project and runs CreateAssetPackage2. That method fills in project metadata and runs a job
 * queue: copy files, optionally write a signed manifest, then zip. OnCreatePackageDone removes the
 * temporary files and, for store packages, opens the upload window, which sends the file over TUS
 * and then posts the version metadata. The steps share state through instance fields (package and
 * temp directories, output path, local flag, selectors, in-progress flag), and CloseExporter
 * resets it.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Resources.Fonts;
using SolbeTec.User.Marketplace;
using SolbeTec.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Core.CoreOS.FileAPI;
using System.Collections.Specialized;
using System.Threading.Tasks;
using SolbeTec.FileAPI;
using SolbeTec.Utils;
using File = System.IO.File;
using Group = SolbeTec.Resources.Group;
using Path = System.IO.Path;

#endregion

namespace SolbeTec.Plugins.CorePlugins.MarketplacePackage
{
  /// <summary>
  /// Drives one export at a time. Each stage passes its results to later stages through fields
  /// rather than parameters, so those fields must be set before the job queue and upload callbacks
  /// read them.
  /// </summary>
  internal class PackageExporter
  {
    /// <summary>
    /// Macro-expanded and opened with the session token appended as "?s=" when the user has no
    /// publisher account.
    /// </summary>
    private const string kCreatePublisherURL = "${marketplaceURI}/registration";
    /// <summary>
    /// Sent as ide_version in the asset-version post body built by MakeJson. This is separate from
    /// the IDE.IDEVersion string written into metadata.json.
    /// </summary>
    private const string kIDEPackageVersion = "2.3";
    
    /// <summary>
    /// Built in ShowPackageSelector from the same tab panel as the package selector.
    /// GetExportProject on it supplies the project that gets packaged.
    /// </summary>
    private ResourceSelector2 m_resSelector;
    private PackageSelector   m_packageSelector;
    private IWindowInterface  m_windowMan;

    /// <summary>
    /// Name of the package description file inside the package directory. For store packages,
    /// ZipPackage copies it next to the zip.
    /// </summary>
    internal const string kPackageFile = "assetpackage.yy";
    internal const string kManifestFile = "yymanifest.xml";
    
    /// <summary>
    /// Macro-expanded package directory set by MakePackagingDir. The project copy, metadata.json
    /// and the manifest are written here, and the whole directory is zipped.
    /// </summary>
    private string m_pkgDir;
    /// <summary>
    /// Parent of the package directory, still in macro form. OnCreatePackageDone deletes it whether
    /// the export succeeded or failed.
    /// </summary>
    private string m_tempDir;
    /// <summary>
    /// Set by ZipPackage to the output .yymps path, then logged and handed to the upload.
    /// </summary>
    private string m_pkgFile;
    private string m_projectTypeName;
    /// <summary>
    /// Dialog opened by CreatePackage. CloseMessageDialog closes it, and its OnDestroyed handler
    /// clears this field when the user dismisses it.
    /// </summary>
    private Window m_messageDialog;
    /// <summary>
    /// The exporter tab. ShowPackageSelector reuses it or replaces it, and CloseExporter closes it.
    /// </summary>
    private TabItem m_activeTab;
    /// <summary>
    /// Set when saving starts and cleared at each end state: local success, failure, upload result
    /// or CloseExporter. While it is set, asking for a different tab refocuses the running one
    /// instead of closing it.
    /// </summary>
    private bool m_bPackageCreateInProgress = false;
    /// <summary>
    /// Temporary project produced by the resource selector. OnCreatePackageDone deletes it once
    /// packaging finishes.
    /// </summary>
    private GMProject m_exportProject;
    
    /// <summary>
    /// These localised keys serve both as tab labels and as the values compared against the open
    /// tab's label to decide whether it can be reused.
    /// </summary>
    const string kCreatePackageTabTitle = "Marketplace_CreateNewPackage";
    const string kUpdatePackageTabTitle = "Marketplace_UpdatePackage";
    const string kCreateLocalPackageTabTitle = "Package_CreateLocalPackage";

    public enum ePackageType
    {
      Asset
    };
    /// <summary>
    /// Indexed by (int)ePackageType, so it needs one entry per enum member, in the same order.
    /// </summary>
    static readonly string[] ms_packageTypeNames = new string[]
    {
      "asset"
    };
    
    private string ProjectDir
    {
      get { return RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(ProjectManager.Current)); }
    }

    private bool HttpLogging
    {
      get { return HttpUtil.ms_logging; }
    }

    public PackageExporter(IWindowInterface _wi)
    {
      m_windowMan = _wi;
    }
    
    /// <summary>
    /// Clears OnDestroyed before closing so the field-clearing handler does not run during a close
    /// started from code, then drops the reference itself.
    /// </summary>
    private void CloseMessageDialog()
    {
      if (m_messageDialog != null)
      {
        m_messageDialog.OnDestroyed = null;
        m_messageDialog.Close(eWindowCloseReason.Code);
        m_messageDialog = null;
      }
    }

    /// <summary>
    /// Set by ShowPackageSelector. ZipPackage and OnCreatePackageDone read it to choose the output
    /// path and whether to upload.
    /// </summary>
    bool m_bLocalPackage;
    /// <summary>
    /// Path chosen in the save dialog. It stays null when the user cancels, and in that case no
    /// export starts.
    /// </summary>
    string m_localPackageSavePath;
    
    /// <summary>
    /// Does nothing without an open project. A local package skips both checks and passes
    /// certificate availability through. For the store path, a missing certificate shows a dialog
    /// linking to the settings. A user not flagged as a publisher triggers an asynchronous refresh
    /// of publisher accounts: an empty list offers the registration page, and otherwise the
    /// selector opens from the callback.
    /// </summary>
    public void CreatePackage(bool _bCreateNewPackageID, bool _bLocalPackage = false)
    {
      if(ProjectManager.Current == null)
      {
        return;
      }

      // Dismisses any earlier dialog so that only one is referenced by m_messageDialog.
      CloseMessageDialog();

      bool bHaveCertificate = CheckCertificateSettings();
      if (!_bLocalPackage)
      {
        if (!bHaveCertificate)
        {
          //Ask user to setup certificate
          m_messageDialog = MessageDialog.ShowLayout("MessageDialogBigButton", "Marketplace_CreatePackage", "Marketplace_Package_CertFileSetupMessage");
          m_messageDialog.OnDestroyed += (_g) => { m_messageDialog = null; };
          m_messageDialog.Button_OK.LocalisedLabel = "Marketplace_Package_CertFileSettingsButton";
          m_messageDialog.Button_OK.OnButtonClick += () => { Command.execute("open_prefs_tree", "cloud.Marketplace"); };
          return;
        }
        if (!IDE.CurrentUser.Publisher)
        {
          IDE.CurrentUser.UpdatePublisherAccountsList((List<PublisherAccountItem> _result) =>
          {
            if (_result == null || _result.Count == 0)
            {
              m_messageDialog = ConfirmDialog.ShowDialog("OKCancelDialog", (ConfirmDialog.eResult _res) =>
              {
                if (_res == ConfirmDialog.eResult.eOK)
                {
                  // The registration page receives the current session token as the s query
                  // parameter.
                  string url = MacroExpansion.Expand(kCreatePublisherURL) + "?s=" + IDE.CurrentUser.SessionToken;
                  Command.execute("open_marketplace", url);
                }
              }, "Marketplace_NoPublisherMessage", "Marketplace_NoPublisherTitle");

              return;
            }

            ShowPackageSelector(_bCreateNewPackageID, false, false);
          });

          return;
        }
      }
      
      // Reached directly for local packages and for users already marked as publishers.
      ShowPackageSelector(_bCreateNewPackageID, _bLocalPackage, bHaveCertificate);
    }

    /// <summary>
    /// Returns true only when the path is non-empty and FileExists reports NO_ERROR. It blocks on
    /// wait(). The password is read but not checked.
    /// </summary>
    private bool CheckCertificateSettings()
    {
      string certFile = MarketplacePackageModule.MarketplaceSettings.CertSettings.CertificateFile;

      string certPassword = MarketplacePackageModule.MarketplaceSettings.CertSettings.CertificatePassword;
      if (string.IsNullOrEmpty(certFile))
      {
        return false;
      }
      if (FileSystem.FileExists(certFile).wait() != FileError.NO_ERROR)
      {
        return false;
      }
      return true;
    }
    
    /// <summary>
    /// Picks the title and layout from three cases, with local taking precedence over create-new.
    /// It then either reuses the current tab or builds a new one with fresh selectors wired to the
    /// OK and Cancel buttons.
    /// </summary>
    private void ShowPackageSelector(bool _bCreateNewPackageID, bool _bLocalPackage = false, bool _bHaveCertificate=false)
    {
      m_bLocalPackage = _bLocalPackage;
      string tabTitle;
      string layoutName;
      if (_bLocalPackage)
      {
        tabTitle = kCreateLocalPackageTabTitle;
        layoutName = "CreateLocalPackage";
      }
      else if (_bCreateNewPackageID)
      {
        tabTitle = kCreatePackageTabTitle;
        layoutName = "CreateNewPackage";
      }
      else
      {
        tabTitle = kUpdatePackageTabTitle;
        layoutName = "UpdateExistingPackage";
      }
      
      // A destroyed tab falls through so a new one opens. A tab with another title is closed and
      // replaced unless an export is running. In every other case the existing tab is focused and
      // nothing is rebuilt. For example, asking for "create new" while an update upload is running
      // refocuses the update tab.
      if (m_activeTab != null)
      {
        if (m_activeTab.Destroyed)
        {
        }
        else if ((m_activeTab.LocalisedLabel != tabTitle) && !m_bPackageCreateInProgress)
        {
          m_activeTab.TabControlGadget.CloseTab(m_activeTab);
        }
        else
        {
          TabControl tc = m_activeTab.TabControlGadget;
          if (tc.ActiveTab != m_activeTab)
          {
            tc.ActivateTab(m_activeTab);
          }

          return;
        }
      }
      
      // OnDestroyed runs CloseExporter, so closing the tab by hand also resets the exporter state.
      m_activeTab = m_windowMan.OpenLocalisedDesktopTab(tabTitle, false);
      m_activeTab.IgnoreLayoutSerialization = true;
      m_activeTab.AllowEditTitle = false;
      m_activeTab.OnDestroyed += _destroyed => { CloseExporter(); };
      
      var layout = m_windowMan.CreateLayout(layoutName);

      var panel = m_activeTab.TabPanel;

      // The layout gadgets must be moved into the panel before FindGadget can locate the buttons
      // below.
      foreach (GUIBase gadget in layout)
      {
        panel.AddChildGadget(gadget);
      }
      
      Button okButton = panel.FindGadget<Button>("button_ok");
      Button cancelButton = panel.FindGadget<Button>("button_cancel");

      // The package is validated before the resources. For local packages the save dialog runs
      // first, and packaging starts only after the user picks a path.
      okButton.OnButtonClick += () =>
      {
        if (m_packageSelector.ValidatePackage())
        {
          if (m_resSelector.ValidateResources("Marketplace_Package_ExportNoResources"))
          {
            if (_bLocalPackage)
            {
              ChoosePackageSaveLocation(() => { SaveAndCreateAssetPackage(); });
            }
            else
            {
              SaveAndCreateAssetPackage();
            }
          }
        }
      };
      cancelButton.OnButtonClick += CloseExporter;

      // The selectors are created after the click handlers are attached. This works because the
      // handlers read the fields only when clicked.
      m_packageSelector = new PackageSelector(m_windowMan, _bCreateNewPackageID, _bLocalPackage, _bHaveCertificate, panel);
      m_packageSelector.OnPackageSelected += UpdateSelectedResources;
      m_resSelector = new ResourceSelector2(panel, m_windowMan, "Marketplace_Package_ExportNoResources", m_packageSelector);
      // Fills the resource list once at startup. After that, each package selection change refills
      // it.
      UpdateSelectedResources();
    }

    /// <summary>
    /// Re-points the resource selector at whatever project is current when the selection changes.
    /// </summary>
    private void UpdateSelectedResources()
    {
      GMProject project = ProjectManager.Current;
      m_resSelector.SetSourceProject(project);
    }

    /// <summary>
    /// Example: if Next() returns 123, m_tempDir is ${temp_directory}/package_123 and m_pkgDir is
    /// its expanded subfolder named after the last path segment of the package ID. The directory is
    /// created synchronously.
    /// </summary>
    private string MakePackagingDir(string _packageId)
    {
      m_tempDir = RalvoVel.Combine("${temp_directory}", "package_" + TempRandom.Next());
      m_pkgDir = RalvoVel.Combine(m_tempDir, RalvoVel.GetFileName(_packageId));
      m_pkgDir = MacroExpansion.Expand(m_pkgDir);
      FileSystem.CreateDirectory(m_pkgDir).wait();
      Log.WriteLine(eLog.Developer, "Created package dir:{0}", MacroExpansion.Expand(m_pkgDir));
      return m_pkgDir;
    }

    /// <summary>
    /// Resets the stored path and proposes "&lt;PackageID&gt;.yymps". An empty or cancelled result
    /// returns without calling _onComplete, so no export begins.
    /// </summary>
    private void ChoosePackageSaveLocation(System.Action _onComplete)
    {
      m_localPackageSavePath = null;
      string defaultName = m_packageSelector.SelectedPackageItem.PackageID + ".yymps";
      ISaveFileDialog sfd = FileSystem.SaveFileDialog();
      sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_AssetPackage"), "*.yymps"));
      sfd.FileName = defaultName;
      sfd.ShowDialog((object _result, object _userData) =>
      {
        string filePath = _result as string;
        if (string.IsNullOrEmpty(filePath))
        {
          return;
        }
        m_localPackageSavePath = filePath;
        _onComplete();
      }, null);
    }

    /// <summary>
    /// Marks the export as running before the incremental save. The export project comes from the
    /// resource selector only after the save callback, and it is kept so it can be deleted later.
    /// </summary>
    private void SaveAndCreateAssetPackage()
    {
      m_bPackageCreateInProgress = true;
      IDE.SaveProjectIncremental((bool _result) =>
        {
          GMProject exportProject = m_resSelector.GetExportProject();
          m_exportProject = exportProject;
          CreateAssetPackage2(exportProject, ProjectManager.Current);
        }
      );
    }
    /// <summary>
    /// Runs on the UI side. It sets up the package directory and metadata, then queues the
    /// asynchronous jobs. The result arrives in OnCreatePackageDone, and progress arrives in
    /// JobProgressCallback.
    /// </summary>
    void CreateAssetPackage2(GMProject exportProject, GMProject srcProject)
    {
      PublisherPackageItem pkg = m_packageSelector.SelectedPackageItem;

      string pkgDir = MakePackagingDir(pkg.PackageID);
      
      // add package metadata:
      {
        // Reuses existing project metadata or creates a dictionary, then overwrites these five
        // keys. The package type is always written as "Asset".
        var md = exportProject.MetaData;
        if (md == null)
        {
          md = new SolbeTec.Resources.ResourceDictionary<string, string>();
        }

        ePackageType packageType = m_packageSelector.PackageType;

        string packageTypeString = "Asset";

        md["PackageType"] = packageTypeString;
        md["PackageName"] = pkg.Name;
        md["PackageID"] = pkg.PackageID;
        md["PackagePublisher"] = m_packageSelector.PublisherName;
        md["PackageVersion"] = pkg.Version;
        exportProject.MetaData = md;
      }
      
      // Jobs run in the order added. The manifest job is given the package directory, so it sits
      // after the file copy and before zipping, which means the manifest ends up inside the
      // archive. It is added only when signing was chosen.
      JobQueue jobQueue = new JobQueue();
      jobQueue.AddJob("CopyProjectFiles", (cb) => { CopyProjectFiles(exportProject, srcProject, pkgDir, pkg, cb); } );
      
      if (m_packageSelector.SignPackage)
      {
        jobQueue.AddJob("WriteManifest", WriteManifest);
      }
      
      jobQueue.AddJob("ZipPackage", ZipPackage);

      // Resets the export bar to zero before the queue starts reporting.
      m_windowMan.UpdateProgressBar("Export", 0f);
      jobQueue.Run(
        OnCreatePackageDone,
        JobProgressCallback);
    }

    /// <summary>
    /// Does the file work on a worker task. The job result is not returned from that thread: a
    /// one-shot OnPostLayout handler removes itself and calls _cb on the next layout pass. An
    /// exception becomes a GenericError result with the exception message.
    /// </summary>
    void CopyProjectFiles(GMProject exportProject, GMProject srcProject, string pkgDir, PublisherPackageItem pkg,
      JobResultCallback _cb)
    {

      Task.Run(() =>
      {
        try
        {
          exportProject.SaveAs(pkgDir, srcProject);
          
          PackageMetaData md = new PackageMetaData();
          md.package_id = pkg.PackageID;
          md.version = pkg.Version;
          md.display_name = pkg.Name;
          // The package type is turned into its lower-case string through the parallel name array.
          md.package_type = ms_packageTypeNames[(int) m_packageSelector.PackageType];
          md.ide_version = IDE.IDEVersion.ToString();
          string mdPath = RalvoVel.Combine(pkgDir, "metadata.json");
          string mdJson = JsonConvert.SerializeObject(md, Formatting.Indented);
          FileSystem.WriteText(mdPath, mdJson, eFileMode.OVERWRITE).wait();
          
          WindowManager.OnPostLayout += () =>
          {
            WindowManager.OnPostLayout.RemoveThis();
            _cb(true, null);
          };
        }
        catch (Exception ex)
        {
          string message = ex.Message;
          WindowManager.OnPostLayout += () =>
          {
            WindowManager.OnPostLayout.RemoveThis();
            _cb(false, new ErrorResult("Marketplace_Package_GenericError", message));
          };
        }
      });
    }

    /// <summary>
    /// The job queue reports 0–100 and the bar takes 0–1, so 50 becomes 0.5.
    /// </summary>
    private void JobProgressCallback(float _percentComplete)
    {
      m_windowMan.UpdateProgressBar("Export", _percentComplete * .01f);
    }

    /// <summary>
    /// Always deletes the temp directory and the export project first, whatever the outcome. On
    /// success, a store package goes on to upload, while a local package shows a dialog with an
    /// open-location button and sends an analytics event. On failure, the error dialog is shown.
    /// </summary>
    private void OnCreatePackageDone(bool _bSuccess, object _data)
    {
      FileSystem.DeleteDirectory(m_tempDir, null, null, 999);
      if (m_exportProject != null)
      {
        m_exportProject.Delete();
        m_exportProject = null;
      }
      
      if (_bSuccess)
      {
        Log.WriteLine(eLog.Critical, "Created package file: {0}", m_pkgFile);
        StudioConsole.WriteLine(string.Format("Created package file: {0}", m_pkgFile));
        if (!m_bLocalPackage)
        {
          PublisherPackageItem pkg = m_packageSelector.SelectedPackageItem;
          string packageId = pkg.PackageID;
          string displayName = pkg.Name;
          string version = pkg.Version;
          // -1 marks that no publisher is selected, and in that case publisher_id is left out of
          // the collection.
          int publisherId = m_packageSelector.SelectedPublisher == null ? -1 : m_packageSelector.SelectedPublisher.id;

          NameValueCollection nvc = new NameValueCollection();
          nvc.Add("session", IDE.CurrentUser.SessionToken);
          nvc.Add("package_id", packageId);
          nvc.Add("display_name", displayName);
          nvc.Add("version", version);

          if (publisherId != -1)
          {
            nvc.Add("publisher_id", publisherId.ToString());
          }

          nvc.Add("packageType", ms_packageTypeNames[(int) m_packageSelector.PackageType]);
          nvc.Add("projectType", m_projectTypeName);

          ShowUploadPackageDialog(m_pkgFile, nvc, packageId, version);
        }
        else
        {
          // A local export ends here because nothing is uploaded, so the in-progress flag is
          // cleared now.
          m_bPackageCreateInProgress = false;
          Window dialog = MessageDialog.ShowLayout("PackageSuccessDialog", "Dialog_Success", "Package_Local_SuccessMsg",
            new[] {m_localPackageSavePath});
          // The open button is optional in the dialog layout, so its handler is attached only when
          // the button is found.
          Button openButton = dialog.FindGadget<Button>("open_button");
          if (openButton != null)
          {
            openButton.OnButtonClick += () =>
            {
              FileSystem.OpenLocation(m_localPackageSavePath);
              dialog.Close(eWindowCloseReason.Code);
            };
          }

          // The null-conditional covers the selector having already been cleared by CloseExporter.
          var selectedPackageItem = m_packageSelector?.SelectedPackageItem;
          if ( selectedPackageItem != null)
          {
            string name = selectedPackageItem.Name;
            string packageId = selectedPackageItem.PackageID;
            IDE.Analytics_Send("local_package", new []
            {
              "name", name,
              "package_id", packageId,
            });
          }
        }
      }
      else
      {
        m_bPackageCreateInProgress = false;
        Log.WriteLine(eLog.Critical, "FAILED creating package at: {0}", m_pkgDir);
        JobQueue.ShowErrorDialog("Marketplace_Package_CreateError", _data);
      }
      //stop progress bar from looping in the editor.(on mac).
      m_windowMan.CompleteProgressBar("Export");
    }

    /// <summary>
    /// Shows the first gadget of the PackageUpload layout as a window, with the package name and
    /// version as label arguments. Only an existing package (not CreateNewPackage) goes on to the
    /// TUS upload.
    /// </summary>
    private void ShowUploadPackageDialog(string _file, NameValueCollection _nvc, string _packageName, string _packageVersion)
    {
      var upload_progress = m_windowMan.CreateLayout("PackageUpload")[0] as Window;
      var messageLabel = upload_progress.FindGadget<Label>("message_label");
      messageLabel.LocalisationArguments = new[]{_packageName, _packageVersion};
      var pbar = upload_progress.FindGadget<ProgressBar>("progress_bar");

      m_windowMan.AddWindow(upload_progress);
      m_windowMan.SetFocus(upload_progress);
      if (!m_packageSelector.CreateNewPackage) //i.e we are updating an existing package....
      {
        DoUploadPackageTUS(_file, _nvc, pbar, upload_progress);
      }
      else
      {
        // A new package ID has no store asset to post a version to: the window closes and the
        // failure is shown.
        upload_progress.Close(eWindowCloseReason.Code);
        m_bPackageCreateInProgress = false;
        MessageDialog.ShowWarning("Dialog_Error", "MPackage_UploadFailed", new[] { _packageName });
      }
    }

    /// <summary>
    /// First creates the TUS upload, derives the file token and builds the post body synchronously.
    /// It then transfers the file on a task, posts the version metadata, and reports the result on
    /// a layout pass. Progress is mapped so that 0–80% covers the transfer and 90% follows it.
    /// </summary>
    void DoUploadPackageTUS(string _file, NameValueCollection nvc, ProgressBar _pbar, Window _uploadWin)
    {
      var tc = new TusClient.TusClient();
      var fi = new FileInfo(_file);
      string postUrl = MacroExpansion.Expand("${marketplaceAPIURI}/files");
      string fileUrl;
      int assetId;
      string json;
      // Creating the upload, deriving the token and building the post body all happen before the
      // transfer starts. A failure here closes the upload window and shows a warning, with nothing
      // uploaded.
      try
      {
        fileUrl = tc.Create(postUrl, fi, null);
        // Strips the post URL and the following slash from the created upload URL. For example,
        // "<postUrl>/abc" leaves "abc", which MakeJson sends as the file field.
        string fileToken = fileUrl.Remove(0, (postUrl.Length + 1));
        assetId = m_packageSelector.SelectedPackageItem.AssetId;
        json = MakeJson(fileToken);
      }
      catch (Exception ex)
      {
        _uploadWin.Close(eWindowCloseReason.Code);
        m_bPackageCreateInProgress = false;
        MessageDialog.ShowWarning("Dialog_Error", "MPackage_UploadFailed", new[] { ex.Message });
        return;
      }
      // Fires on the upload thread, so the bar update is deferred to a one-shot layout handler.
      // Example: 40 of 100 bytes gives f = 0.4 and a bar value of 0.32.
      tc.Uploading += (bytesTransferred, bytesTotal) =>
      {
        //display progress bar
        WindowManager.OnPostLayout += () =>
        {
          WindowManager.OnPostLayout.RemoveThis();
          float f = (float)bytesTransferred / (float)bytesTotal;
          Console.WriteLine("Up {0:0.00}% {1} of {2}", f * 100.0f, bytesTransferred, bytesTotal);
          _pbar.ProgressValue = f * 0.8f;
        };
      };

      Console.WriteLine("upload begin");
      Console.WriteLine("\tfile: {0}", _file);
      Console.WriteLine("\tfileUrl:{0}", fileUrl);

      bool bCancelled = false;
      // The task is built but not started until OnCloseBegin is hooked below, so closing the
      // window can cancel a transfer that is already in progress.
      Task up = new Task(() =>
      {
        bool bSuccess = true;
        string errorMsg = string.Empty;
        try
        {
          tc.Upload(fileUrl, fi);
        }
        catch (Exception e)
        {
          Console.WriteLine("exception: {0}", e.Message);
          errorMsg = e.Message;
          bSuccess = false;
        }

        Console.WriteLine("Upload complete:{0} {1}", bSuccess, errorMsg);
        
        if (bSuccess)
        {
          // DEBUG
          try
          {
            var hdr = tc.Head(fileUrl);
            string upLength = "?";
            string upOffset = "??";
            if (hdr.Headers.ContainsKey("upload-length"))
              upLength = hdr.Headers["upload-length"];
            if (hdr.Headers.ContainsKey("upload-offset"))
              upOffset = hdr.Headers["upload-offset"];

            Log.WriteLine(eLog.Critical, "Tus Head response: upload-length:{0} upload-offset:{1} StatusCode:{2}", upLength, upOffset, hdr.StatusCode);
          }
          catch (Exception e)
          {
            Log.WriteLine(eLog.Critical, "Tus Head exception: {0}", e.Message);
          }
          //end DEBUG
        }
        
        // Reached whether or not the transfer succeeded. Clearing tc afterwards stops the
        // window-close handler from cancelling a finished upload.
        _pbar.ProgressValue = 0.9f;
        tc = null;

        if (bSuccess)
        {
          // Waits two seconds on the background task before posting metadata. The post is
          // attempted only when the transfer succeeded, and a failed post turns the result into a
          // failure.
          Thread.Sleep(2000);

          bSuccess = PostPackageMetadata(assetId, json, ref errorMsg);
        }
        // Back on the layout pass, the window is closed if still open; OnCloseBegin then sees tc
        // as null and does nothing. Success opens the asset's versions page in the browser and
        // closes the exporter. Failure shows the error and leaves the tab open.
        WindowManager.OnPostLayout += () =>
        {
          WindowManager.OnPostLayout.RemoveThis();
          if (!_uploadWin.Destroyed)
          { _uploadWin.Close(eWindowCloseReason.Code); }
          m_bPackageCreateInProgress = false;
          if (bSuccess)
          {
            MessageDialog.ShowSuccess("Dialog_Success", "MPackage_UploadSuccess");
            PublisherPackageItem pkg = m_packageSelector.SelectedPackageItem;
            StudioConsole.WriteLine(string.Format("Package upload successful: {0} version:{1}", pkg.PackageID, pkg.Version));

            //open marketplace website for asset publish:
            string url = "${marketplaceURI}/publishers/tools/assets/" + assetId + "/versions";
            url = MacroExpansion.Expand(url);
            Console.WriteLine("Show asset url:" + url);
            IDE.OpenBrowser(url, true);
            
            CloseExporter();
          }
          else
          {
            MessageDialog.ShowWarning("Dialog_Error", "MPackage_UploadFailed", new[] { errorMsg });
          }
        };
      });

      // Closing the upload window while tc is still set cancels the TUS transfer. The upload then
      // throws, and the task reports that as a failure.
      _uploadWin.OnCloseBegin += () =>
      {
        if (tc != null)
        {
          Console.WriteLine("cancelling upload...");
          bCancelled = true;
          tc.Cancel();
        }
      };
      
      up.Start();
    }

    /// <summary>
    /// Reads the current selection when called and builds a JSON:API-style body, for example
    /// {"data":{"attributes":{version,file,ide_version,release_notes},"relationships":{"asset":{"data":{"type":"asset","id":"42"}}}}}.
    /// The asset ID is sent as a string.
    /// </summary>
    private string MakeJson(string fileToken)
    {
      PublisherPackageItem publisherPackageItem = m_packageSelector.SelectedPackageItem;
      string packageId = publisherPackageItem.PackageID;
      string packageName = publisherPackageItem.Name;
      string packageVersion = publisherPackageItem.Version;
      int publisherId = m_packageSelector.SelectedPublisher == null ? -1 : m_packageSelector.SelectedPublisher.id;
      int assetId = publisherPackageItem.AssetId;
      string packageChangelog = m_packageSelector.PackageChangelog;
      var md = new
      {
        data = new
        {
          attributes = new
          {
            version = packageVersion,
            file = fileToken,
            ide_version = kIDEPackageVersion,
            release_notes = packageChangelog
          },
          relationships = new
          {
            asset = new
            {
              data = new
              {
                type = "asset",
                id = assetId.ToString(),
              }
            }
          }
        }
      };

      JObject jobj = JObject.FromObject(md);
      string json = jobj.ToString();
      Console.WriteLine("Post Json:");
      Console.WriteLine(json);
      return json;
    }

    /// <summary>
    /// Runs on the upload task. It refreshes the access token first, and a failed refresh returns
    /// false with a localised message without sending anything. The response body is logged only
    /// when HTTP logging is on.
    /// </summary>
    private bool PostPackageMetadata(int _assetId, string _json, ref string _errorMessage)
    {
      string url = MacroExpansion.Expand("${marketplaceAPIURI}/publisher/v1/asset-versions");
      
      if (!IDE.CurrentUser.RefreshAccessToken())
      {
        _errorMessage = Language.GetString("UserLogin_AccessTokenGetFail");
        return false;
      }

      string result = string.Empty;
      bool success = SendRequest(url, _json, "POST", out result, out _errorMessage);

      if (success)
      {
        if (!string.IsNullOrEmpty(result) && HttpLogging)
        {
          Log.WriteLine(eLog.Developer, "PostPackageMetadata success response:");
          Log.WriteLine(eLog.Developer, result);
        }
      }
      else
      {
        Log.WriteLine(eLog.Critical, "PostPackageMetadata error:{0}", _errorMessage);
      }

      return success;
    }

    /// <summary>
    /// Sends _json with the bearer token and the Accept-Language header. It succeeds only when a
    /// response body was read. On a WebException, the error body is read and the first error's
    /// detail is appended to the message. _response gets the success body or the error body.
    /// </summary>
    private bool SendRequest(string postUrl, string _json, string _requestMethod, out string _response, out string _errorMessage)
    {
      HttpWebRequest httpWebRequest = HttpUtil.CreateWebRequest(MacroExpansion.Expand(postUrl)) as HttpWebRequest;

      string accessToken = IDE.CurrentUser.AccessToken;
      httpWebRequest.Headers.Add("Authorization", "Bearer " + accessToken);
      string acceptLanguage = Language.GetLanguageCode();
      httpWebRequest.Headers.Add(HttpRequestHeader.AcceptLanguage, acceptLanguage);

      httpWebRequest.Method = _requestMethod;
      // ContentLength comes from the UTF-8 byte count, not the character count, so "é" counts as
      // 2.
      byte[] byteArray = Encoding.UTF8.GetBytes(_json);
      httpWebRequest.ContentLength = byteArray.Length;
      httpWebRequest.ContentType = "application/vnd.api+json";

      bool success = false;
      _response = null;
      _errorMessage = string.Empty;
      string responseText = string.Empty;
      string errorResponce = string.Empty;
      Stream requestStream = null;
      try
      {
        using (requestStream = httpWebRequest.GetRequestStream())
        {
          requestStream.Write(byteArray, 0, byteArray.Length);
        }

        if (HttpLogging)
        {
          HttpUtil.LogWebRequest(httpWebRequest, byteArray);
        }
        
        using (WebResponse response = httpWebRequest.GetResponse())
        {
          if (response != null)
          {
            using (StreamReader stIn = new StreamReader(response.GetResponseStream()))
            {
              responseText = stIn.ReadToEnd();
              success = true;
            }
          }
        }
      }
      catch (WebException ex)
      {
        _errorMessage = ex.Message;
        Log.WriteLine(eLog.Developer, "PackageExporter.SendRequest WebException: {0}", ex.ToString());
        WebResponse errorResponse = ex.Response;
        if (errorResponse != null)
        {
          if (HttpLogging)
          {
            var httpResponse = errorResponse as HttpWebResponse;
            if (httpResponse != null)
            {
              Console.WriteLine("StatusCode:{0} {1}", httpResponse.StatusCode, httpResponse.StatusDescription);
            }
            Log.WriteLine(eLog.Developer, "Response Headers were - ");
            for (int i = 0; i < errorResponse.Headers.Count; i++)
            {
              Log.WriteLine(eLog.Developer, "{0} :: \"{1}\" = \"{2}\"", i, errorResponse.Headers.Keys[i], errorResponse.Headers[i]);
            }
          }
          if (errorResponse.GetResponseStream() != null)
            errorResponce = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
        }
      }
      catch (Exception ex)
      {
        _errorMessage = ex.Message;
        Log.WriteLine(eLog.Critical, "PackageExporter.SendRequest exception: {0}", ex.ToString());
      }

      // Parsing is kept separate so that a malformed error body only gets logged and leaves the
      // exception message unchanged.
      try
      {
        if (!String.IsNullOrEmpty(errorResponce))
        {
          Log.WriteLine(eLog.Developer, errorResponce);
          ErrorResponse errors = JsonConvert.DeserializeObject<ErrorResponse>(errorResponce);
          var serverError = errors?.errors;
          if (serverError != null && serverError.Length > 0)
          {
            var detail = serverError[0].detail;
            if (!string.IsNullOrEmpty(detail))
            {
              _errorMessage += Environment.NewLine + detail;
            }
          }
        }
      }
      catch (Exception e)
      {
        Log.WriteLine(eLog.Critical, "PackageExporter.SendRequest:Error parsing response: {0}", e.ToString());
      }
      _response = success ? responseText : errorResponce;
      return success;
    }

    /// <summary>
    /// Writes the package JSON, formatted, to assetpackage.yy in the package directory. The file
    /// API's success and error callbacks are translated into a job result.
    /// </summary>
    private void WritePackageFile(AssetPackage _pak, JobResultCallback _result)
    {
      string json = JsonHelper.Serialize(_pak);
      json = JsonHelper.FormatJson(json, true);
      FileSystem.WriteText(RalvoVel.Combine(m_pkgDir, kPackageFile),
         json,
        (_res, _ud) => { _result(true, null); },    // success,  Fnc_FileOpCompleteCallback success
        (_res, _message, _ud) => { _result( false, new ErrorResult("Marketplace_Package_GenericError", _message)); },   // Fnc_FileOpErrorCallback  failure
        eFileMode.OVERWRITE
      );
    }


    /// <summary>
    /// Checks the certificate again when the job runs, failing with a message key if the path is
    /// empty and an ErrorResult if the file is missing. Otherwise CreateManifest signs the package
    /// directory and completes the job through _result.
    /// </summary>
    private void WriteManifest(JobResultCallback _result)
    {
      PackageManifest manifest = new PackageManifest();
      string certFile = MarketplacePackageModule.MarketplaceSettings.CertSettings.CertificateFile;
      string certPassword = MarketplacePackageModule.MarketplaceSettings.CertSettings.CertificatePassword;
      if (string.IsNullOrEmpty(certFile) )
      {
        _result(false, "Marketplace_Package_CertSettingsMissing");
        return;
      }
      if (FileSystem.FileExists(certFile).wait() != FileError.NO_ERROR)
      {
        _result(false, new ErrorResult("Marketplace_Package_CertFileMissing", certFile));
        return;
      }

      manifest.CreateManifest(m_pkgDir, certFile, certPassword, _result);
    }

    
    /// <summary>
    /// A local package is zipped to the chosen path. A store package goes to "&lt;id&gt;.yymps" in
    /// the package folder, which is created if absent. Any existing target is deleted first, and
    /// m_pkgFile is set before compressing.
    /// </summary>
    private void ZipPackage(JobResultCallback _result)
    {
      var errorMessage = "";
      
      string buildDir;
      string dir = MarketplacePackageModule.GetPackageFolder();
      dir = MacroExpansion.Expand(dir);
      string packageId = m_packageSelector.SelectedPackageItem.PackageID;

      if (m_bLocalPackage)
      {
        buildDir = m_localPackageSavePath;
      }
      else
      {
        if (FileSystem.DirectoryExists(dir).wait() != FileError.NO_ERROR)
        {
          FileSystem.CreateDirectory(dir).wait();
        }

        buildDir = RalvoVel.Combine(dir, (packageId + ".yymps"));
      }

      FileIO.DeleteFile(buildDir);
      string m_tempDirFull = MacroExpansion.Expand(m_pkgDir);
      m_pkgFile = buildDir;
      var result = ZipUtil.CompressDirectoryToZip(buildDir, m_tempDirFull, null, ref errorMessage);

      if (!result)
      {
        ErrorResult er = new ErrorResult("Marketplace_Package_GenericError", errorMessage);
        _result(result, er);
        return;
      }

      // The earlier copy is deleted first so the copy always reflects this build.
      if (!m_bLocalPackage)
      {
        //copy src file for later package update (required for incremental install):
        string metadataSrc = RalvoVel.Combine(m_pkgDir, kPackageFile);
        string fileCopyPath = RalvoVel.Combine(dir, (packageId + "_assetpackage.yy"));
        FileSystem.DeleteFile(fileCopyPath).wait();
        FileSystem.CopyFile(metadataSrc, fileCopyPath).wait();
      }

      _result(true, null);
    }
    
    /// <summary>
    /// Notifies both selectors, closes the tab if it still exists, and clears all per-export fields
    /// and the in-progress flag. Every step is null-checked, so it also works when the tab's
    /// OnDestroyed calls it after part of the state is already gone.
    /// </summary>
    protected void CloseExporter()
    {
      if (m_packageSelector != null)
      {
        m_packageSelector.OnClose();
      }

      if (m_resSelector != null)
      {
        m_resSelector.OnClose();
      }
      
      if (m_activeTab != null)
      {
        if (!m_activeTab.Destroyed)
        {
          m_activeTab.TabControlGadget.CloseTab(m_activeTab);
        }
      }
      
      m_activeTab = null;
      m_packageSelector = null;
      m_resSelector = null;
      m_bPackageCreateInProgress = false;
    }

    /// <summary>
    /// Shared across instances and used only to give each export a separately named temp folder.
    /// </summary>
    static private Random TempRandom = new Random();

  }
}
