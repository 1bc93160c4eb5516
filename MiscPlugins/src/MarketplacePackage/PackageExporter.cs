/*
 * Exports a chosen set of project resources as an asset package, either saved to a user-picked
 * .yymps zip or uploaded to the marketplace as a new version of an existing asset. CreatePackage
 * checks the certificate and publisher state, then ShowPackageSelector opens one desktop tab whose
 * OK button saves the project and runs CreateAssetPackage2. That queues jobs that copy the export
 * project into a random temp directory, optionally write a signed manifest, and zip it;
 * OnCreatePackageDone then cleans up and either shows a local success dialog or starts a TUS
 * upload followed by a POST of the version metadata. Paths, selectors and the in-progress flag
 * live in fields shared by these asynchronous callbacks, and CloseExporter resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.User.Marketplace;
using SolbeTec.User.Packaging;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
    /// <summary>
    /// One instance drives one export tab at a time; the fields below carry state from the OK click
    /// through the job queue and upload callbacks to the final dialogs.
    /// </summary>
    class PackageExporter
    {
        /// <summary>
        /// The (int) value of each member indexes ms_packageTypeNames, so any member added here
        /// needs a name at the same index there, or CopyProjectFiles and OnCreatePackageDone throw
        /// IndexOutOfRangeException.
        /// </summary>
        public enum ePackageType
        {
            Asset,
        }

        /// <summary>
        /// Lower-case names indexed by ePackageType: Asset is 0 and maps to "asset", which is
        /// written to metadata.json and sent as the packageType form field.
        /// </summary>
        static readonly string[] ms_packageTypeNames = new string[] { "asset"};

        /// <summary>
        /// Expanded by MacroExpansion when used; CreatePackage then appends "?s=" and the session
        /// token.
        /// </summary>
        const string kCreatePublisherURL = "${marketplaceURI}/registration";
        /// <summary>
        /// Sent as ideVersion in the version JSON built by MakeJson; it is fixed and separate from
        /// IDE.IDEVersion, which goes into metadata.json.
        /// </summary>
        const string kIDEPackageVersion = "2.3";

        ResourceSelector2 m_resSelector;

        PackageSelector m_packageSelector;

        IWindowInterface m_windowMan;
        /// <summary>
        /// Name of the package description inside m_pkgDir; WritePackageFile writes it there and
        /// ZipPackage copies it next to marketplace zips as &lt;id&gt;_assetpackage.yy.
        /// </summary>
        internal const string kPackageFile = "assetpackage.yy";
        internal const string kManifestFile = "yymanifest.xml";
        string m_pkgDir;
        /// <summary>
        /// Random parent of m_pkgDir, kept with the temp-directory macro unexpanded;
        /// OnCreatePackageDone deletes it after every export, whether it succeeded or failed.
        /// </summary>
        string m_tempDir;

        /// <summary>
        /// Output zip path, set by ZipPackage before compressing; logged on success and passed to
        /// the upload dialog.
        /// </summary>
        private string m_pkgFile;
        private string m_projectTypeName;
        Window m_messageDialog;
        TabItem m_activeTab;
        /// <summary>
        /// True from the OK click until the export or upload ends; while it is set,
        /// ShowPackageSelector refocuses the current tab instead of replacing it.
        /// </summary>
        bool m_bPackageCreateInProgress = false;
        private GMProject m_exportProject;
        /// <summary>
        /// One generator shared by all instances, used only to make unique package_N temp directory
        /// names.
        /// </summary>
        private static System.Random TempRandom = new System.Random();

        private string ProjectDir => RalvoVel.GetDirectoryName(ProjectManager.Current.pathToYYP);

        const string kCreatePackageTabTitle = "Marketplace_CreateNewPackage";
        const string kUpdatePackageTabTitle = "Marketplace_UpdatePackage";
        const string kCreateLocalPackageTabTitle = "Package_CreateLocalPackage";

        /// <summary>
        /// Set on every ShowPackageSelector call; it picks the zip destination in ZipPackage and
        /// the upload or local-success branch in OnCreatePackageDone.
        /// </summary>
        bool m_bLocalPackage = false;
        private string m_localPackageSavePath;

        private bool HttpLogging => HttpUtil.ms_logging;

        public PackageExporter(IWindowInterface _wi)
        {
            m_windowMan = _wi;
        }

        /// <summary>
        /// Listeners are cleared before Close so the OnDestroyed handler added in CreatePackage
        /// does not run during this close; the field is then nulled here.
        /// </summary>
        void CloseMessageDialog()
        {
            if (m_messageDialog != null)
            {
                m_messageDialog.OnDestroyed.ClearListeners();
                m_messageDialog.Close();
                m_messageDialog = null;
            }

        }


        /// <summary>
        /// Has three outcomes: for a marketplace package with no valid certificate, it shows a
        /// dialog whose button opens the certificate preferences; for a user not flagged as
        /// publisher, it fetches the publisher accounts and either offers the create-publisher page
        /// or opens the selector; otherwise it opens the selector directly. Local packages skip
        /// both checks.
        /// </summary>
        public void CreatePackage(bool _bCreateNewPackageID, bool _bLocalPackage = false)
        {
            if (ProjectManager.Current == null) return;
            CloseMessageDialog();

            // Checked even for local packages, because the result is passed on as
            // _bHaveCertificate.
            bool bCertificateSetup = CheckCertificateSettings();
            if (!_bLocalPackage && !bCertificateSetup)
            {
                MessageDialog md = MessageDialog.ShowLayout("MessageDialogBigButton", "Marketplace_CreatePackage",
                    "Marketplace_Package_CertFileSetupMessage");
                m_messageDialog = md;
                // Clears the field when the user closes the dialog, so a later CloseMessageDialog
                // does not act on a destroyed window.
                md.OnDestroyed.DoEveryTime((_g) => { m_messageDialog = null; });
                md.Button_OK.LocalisedLabel = "Marketplace_Package_CertFileSettingsButton";
                md.Button_OK.OnButtonClick.DoEveryTime(
                    () => { Command.execute("open_prefs_tree", CertificatePreferences.kCertificateSettingsPref); });
                return;
            }

            if (!_bLocalPackage && !IDE.CurrentUser.Publisher)
            {
                // The callback runs after the account list is fetched; an empty or null list means
                // the user has no publisher account.
                IDE.CurrentUser.UpdatePublisherAccountsList((_result) =>
                {
                    if (_result == null || _result.Count == 0)
                    {
                        m_messageDialog = GUI.Gadgets.ConfirmDialog.ShowDialog("OKCancelDialog",
                            (_res) =>
                            {
                                if (_res == GUI.Gadgets.ConfirmDialog.eResult.Yes)
                                {
                                    // The opened address is the expanded registration URL followed
                                    // by "?s=<session token>", so the page can identify the
                                    // logged-in user.
                                    string urlRaw = MacroExpansion.Expand(kCreatePublisherURL);
                                    string createPublisherUrl = urlRaw + "?s=" + IDE.CurrentUser.SessionToken;
                                    Command.execute("open_marketplace", createPublisherUrl);
                                }
                            }, "Marketplace_NoPublisherMessage", "Marketplace_NoPublisherTitle");
                    }
                    else
                    {
                        // Only the new-ID flag is passed here, so the local and certificate
                        // arguments take their false defaults.
                        ShowPackageSelector(_bCreateNewPackageID);
                    }
                });
            }
            else
            {
                ShowPackageSelector(_bCreateNewPackageID, _bLocalPackage, bCertificateSetup);
            }
        }

        /// <summary>
        /// Returns true only if a certificate path is configured and FileExists reports NoError;
        /// the wait() blocks the calling thread until the file check finishes.
        /// </summary>
        bool CheckCertificateSettings()
        {
            string certFile = MarketplacePackageModule.MarketplaceSettings.CertSettings.CertificateFile;

            if (string.IsNullOrEmpty(certFile))
            {
                return false;
            }

            var fileResult = FileAPI.FileSystem.FileExists(certFile).wait();
            if (fileResult != FileError.NoError)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mode priority is local, then create-new, then update; each mode has its own tab title
        /// and layout name. An open tab with the same title, or any open tab while an export is
        /// running, is just activated. A different idle tab is closed and rebuilt.
        /// </summary>
        void ShowPackageSelector(bool _bCreateNewPackageID, bool _bLocalPackage = false, bool _bHaveCertificate = false)
        {
            m_bLocalPackage = _bLocalPackage;
            // see if there isn't already a package tab open and select it
            string tabTitle;
            string layout;
            if (_bLocalPackage)
            {
                tabTitle = kCreateLocalPackageTabTitle;
                layout = "CreateLocalPackage";
            }
            else if (_bCreateNewPackageID)
            {
                tabTitle = kCreatePackageTabTitle;
                layout = "CreateNewPackage";
            }
            else
            {
                tabTitle = kUpdatePackageTabTitle;
                layout = "UpdateExistingPackage";
            }

            // A destroyed tab counts as absent, so a closed tab is always rebuilt from scratch.
            if (m_activeTab != null && !m_activeTab.Destroyed)
            {
                if (m_activeTab.LocalisedLabel != tabTitle && m_bPackageCreateInProgress == false)
                {
                    // it's a different tab already open
                    // close it
                    m_activeTab.TabControlGadget.CloseTab(m_activeTab);
                }
                else
                {
                    TabControl tabControl = m_activeTab.TabControlGadget;
                    if (tabControl.ActiveTab != m_activeTab)
                    {
                        tabControl.ActivateTab(m_activeTab);
                    }

                    return;
                }
            }

            // Tab titles are localisation keys. The tab is left out of layout serialization and
            // its title is locked.
            m_activeTab = m_windowMan.OpenLocalisedDesktopTab(tabTitle, true);
            m_activeTab.IgnoreLayoutSerialization = true;

            m_activeTab.AllowEditTitle = false;

            // Closing the tab by any route tears down the selectors through CloseExporter.
            m_activeTab.OnDestroyed.DoEveryTime((_destroyed) => { CloseExporter(); });

            // The layout gadgets must be added to the tab panel before the FindGadget calls below,
            // because the buttons are looked up by name inside that panel.
            List<IGadget> layoutResult = m_windowMan.CreateLayout(layout);

            GUIBase m_ExportPanel = m_activeTab.TabPanel;
            foreach (GUIBase gadget in layoutResult)
            {
                m_ExportPanel.AddChildGadget(gadget);
            }

            Button okButton = m_ExportPanel.FindGadget<Button>("button_ok");
            Button cancelButton = m_ExportPanel.FindGadget<Button>("button_cancel");
            // Resource validation runs only if the package passes validation, because &&
            // short-circuits. For local packages the save dialog comes first, and cancelling it
            // exports nothing.
            okButton.OnButtonClick.DoEveryTime(() =>
            {
                if (m_packageSelector.ValidatePackage() && m_resSelector.ValidateResources("Marketplace_Package_ExportNoResources"))
                {
                    if (_bLocalPackage)
                    {
                        // save-as zip file
                        ChoosePackageSaveLocation(() =>
                        {
                            SaveAndCreateAssetPackage();
                        });
                    }
                    else
                    {
                        SaveAndCreateAssetPackage();
                    }
                }
            });
            // Cancel closes the whole exporter, which also closes the tab.
            cancelButton.OnButtonClick.DoEveryTime(() => { CloseExporter(); });

            // The selectors are created after the button handlers, but those handlers read the
            // fields at click time, so they use these instances.
            m_packageSelector = new PackageSelector(m_windowMan, _bCreateNewPackageID, _bLocalPackage, _bHaveCertificate, m_ExportPanel);
            // Any change of package reloads the resource list from the current project.
            m_packageSelector.OnPackageSelected.DoEveryTime(() => { UpdateSelectedResources(); });

            m_resSelector = new ResourceSelector2(m_ExportPanel, m_windowMan, "Marketplace_Package_ExportNoResources", m_packageSelector);
            UpdateSelectedResources();
        }

        void UpdateSelectedResources()
        {
            GMProject project = ProjectManager.Current;
            m_resSelector.SetSourceProject(project);
        }

        /// <summary>
        /// Example: package_12345 under the temp directory macro, with the file-name part of the
        /// package ID appended, then expanded into a real path. Each export gets a fresh random
        /// parent directory, so earlier leftovers do not mix with it.
        /// </summary>
        private string MakePackagingDir(string _packageId)
        {
            //returns the path to the package dir.
            //(same as m_pkgDir after this call)
            m_tempDir = RalvoVel.Combine("${temp_directory}", "package_" + TempRandom.Next());
            m_pkgDir = RalvoVel.Combine(m_tempDir, RalvoVel.GetFileName(_packageId));
            m_pkgDir = MacroExpansion.Expand(m_pkgDir);
			FileAPI.FileSystem.CreateDirectory(m_pkgDir).wait();

            Log.WriteLine(eLog.Critical, "Created package dir:{0}", MacroExpansion.Expand(m_pkgDir));

            return m_pkgDir;
        }

        private void ChoosePackageSaveLocation(Action _onComplete)
        {
            // Reset first so a cancelled dialog leaves no path from a previous export.
            m_localPackageSavePath = null;
            string suggestedName = m_packageSelector.SelectedPackageItem.PackageID + ".yymps";
            var fileDialog = FileAPI.FileSystem.SaveFileDialog();
            fileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_AssetPackage"), "*.yymps"));
            fileDialog.FileName = suggestedName;
            // A cancelled dialog gives no path, and nothing is exported.
            fileDialog.ShowDialog((result, userdata) =>
            {
                // A cancelled dialog gives no path, so nothing is exported and the in-progress
                // flag was never set.
                var str = result as string;
                if (string.IsNullOrEmpty(str))
                {
                    return;
                }
                m_localPackageSavePath = str;
                _onComplete();
            }, null);
        }

        /// <summary>
        /// The flag is set before the asynchronous save so the tab cannot be swapped while saving.
        /// The export project is taken from the resource selector only after the save completes
        /// (the save result itself is not checked) and kept in m_exportProject so
        /// OnCreatePackageDone can delete it.
        /// </summary>
        void SaveAndCreateAssetPackage()
        {
            m_bPackageCreateInProgress = true;
            IDE.SaveProjectIncremental((bool _result) =>
        {
            GMProject exportProject = m_resSelector.GetExportProject();
            m_exportProject = exportProject;
            CreateAssetPackage2(exportProject, ProjectManager.Current);
        });
        }

        /// <summary>
        /// The package fields are written into the export project's metadata dictionary, creating
        /// one if it is missing and overwriting any existing keys. Then three jobs are queued: copy
        /// files, write the manifest (only for signed packages) and zip. ZipPackage compresses
        /// m_pkgDir, so it is queued last, after the files and any manifest are written there.
        /// </summary>
        void CreateAssetPackage2(GMProject exportProject, GMProject srcProject)
        {
            PublisherPackageItem pkg = m_packageSelector.SelectedPackageItem;

            string pkgDir = MakePackagingDir(pkg.PackageID);

            ResourceDictionary<string, string> metaData = exportProject.MetaData;
            if (metaData == null)
            {
                metaData = new ResourceDictionary<string, string>();
            }
            string packageType = "Asset";
            metaData["PackageType"] = packageType;
            metaData["PackageName"] = pkg.Name;
            metaData["PackageID"] = pkg.PackageID;
            metaData["PackagePublisher"] = m_packageSelector.PublisherName;
            metaData["PackageVersion"] = pkg.Version;
            exportProject.MetaData = metaData;

            JobQueue jobQueue = new JobQueue();
            jobQueue.AddJob("CopyProjectFiles", (_result)=>{CopyProjectFiles(exportProject, srcProject, pkgDir, pkg, _result); });
            if(m_packageSelector.SignPackage)
                jobQueue.AddJob("WriteManifest",WriteManifest);
            jobQueue.AddJob("ZipPackage",ZipPackage);

            // The bar is reset to zero before the queue starts; JobProgressCallback then moves it.
            m_windowMan.UpdateProgressBar("Export", 0.0f);
            jobQueue.Run(OnCreatePackageDone, JobProgressCallback);
        }

        /// <summary>
        /// Does the disk work on a worker thread via Task.Run. Success and failure are both
        /// reported through WindowManager.OnPostLayout.DoOnce, so the job queue resumes on the UI
        /// thread. Any exception becomes a Marketplace_Package_GenericError result carrying its
        /// message.
        /// </summary>
        private void CopyProjectFiles(GMProject exportProject, GMProject srcProject, string pkgDir,
            PublisherPackageItem pkg, JobResultCallback _cb)
        {
            Task.Run(() =>
            {
                try
                {
                    exportProject.project = exportProject;
                    exportProject.SaveAs(pkgDir, srcProject);
                    // metadata.json is written into the package root next to the saved project.
                    // package_type comes from ms_packageTypeNames, and ide_version from the
                    // running IDE.
                    PackageMetaData metaData = new PackageMetaData()
                    {
                        package_id = pkg.PackageID,
                        version = pkg.Version,
                        display_name = pkg.Name,
                        package_type = ms_packageTypeNames[(int) m_packageSelector.PackageType],
                        ide_version = IDE.IDEVersion.ToString(),
                    };
                    string metaFile = RalvoVel.Combine(pkgDir, "metadata.json");
                    var json = JsonConvert.SerializeObject(metaData, Formatting.Indented);
                    FileAPI.FileSystem.WriteText(metaFile, json).wait();
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        _cb(true, null);
                    });
                }
                catch (Exception ex)
                {
                    // The message is copied out before the deferred lambda runs, so the exception
                    // object itself is not captured.
                    string message = ex.Message;
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        _cb(false, new ErrorResult("Marketplace_Package_GenericError", message));
                    });
                }
            });
        }

        /// <summary>
        /// The job queue reports 0–100, and the bar takes 0–1; for example, 50 becomes 0.5.
        /// </summary>
        void JobProgressCallback(float _percentComplete)
        {
            m_windowMan.UpdateProgressBar("Export", _percentComplete * 0.01f);
        }

        void OnCreatePackageDone(bool _bSuccess, object _data)
        {
            // remove the actual package dir as we won't need it any more
            FileAPI.FileSystem.DeleteDirectory(m_tempDir, null, null, 999, null);

            // The temporary export project is deleted on both outcomes, and nulled so a second
            // completion does not delete it again.
            if(m_exportProject != null)
            {
                m_exportProject.Delete();
                m_exportProject = null;
            }
            if (_bSuccess)
            {
                Log.WriteLine(eLog.Default, "Created package file: {0}", m_pkgFile);

                StudioConsole.WriteLine(string.Format("Created package file: {0}", m_pkgFile));
                // For marketplace packages the in-progress flag stays set here; it is cleared only
                // when the upload dialog finishes or fails.
                if (m_bLocalPackage == false)
                {
                    PublisherPackageItem pkgItem = m_packageSelector.SelectedPackageItem;
                    string pkgId = pkgItem.PackageID;
                    string name = pkgItem.Name;
                    string version = pkgItem.Version;
                    // -1 stands for no selected publisher, and the publisher_id field is then left
                    // out of the form.
                    int publisherId = (m_packageSelector.SelectedPublisher == null) ? -1 : m_packageSelector.SelectedPublisher.id;

                    NameValueCollection nvc = new NameValueCollection();
                    nvc.Add("session", IDE.CurrentUser.SessionToken);
                    nvc.Add("package_id", pkgId);
                    nvc.Add("display_name", name);
                    nvc.Add("version", version);
                    if (publisherId != -1)
                        nvc.Add("publisher_id", publisherId.ToString());

                    nvc.Add("packageType", ms_packageTypeNames[(int) m_packageSelector.PackageType]);
                    nvc.Add("projectType", m_projectTypeName);
                    ShowUploadPackageDialog(m_pkgFile, nvc, pkgId, version);
                }
                else
                {
                    // Local exports end here, so the flag is cleared before the success dialog
                    // opens.
                    m_bPackageCreateInProgress = false;
                    MessageDialog successDialog = MessageDialog.ShowLayout("PackageSuccessDialog", "Dialog_Success", 
                        "Package_Local_SuccessMsg", new []{m_localPackageSavePath});
                    // The open button is optional in the layout; when present, it opens the saved
                    // file's location and closes the dialog.
                    Button openButton = successDialog.FindGadget<Button>("open_button");
                    if (openButton != null)
                    {
                        openButton.OnButtonClick.DoEveryTime(() =>
                        {
                            FileAPI.FileSystem.OpenLocation(m_localPackageSavePath);
                            successDialog.Close();
                        });
                    }

                    PublisherPackageItem pkgItem2 = m_packageSelector?.SelectedPackageItem;
                    if (pkgItem2 != null)
                    {
                        string name = pkgItem2.Name;
                        string pkgId = pkgItem2.PackageID;
                        // Analytics get alternating key/value pairs: name, then package_id.
                        string[] analyticMap = { "name", name, "package_id", pkgId};
                        IDE.Analytics_Send("local_package", analyticMap);
                    }
                }
            }
            else
            {
                // A failure in any queued job lands here, with _data holding that job's error for
                // the dialog.
                m_bPackageCreateInProgress = false;
                // zip up failed!
                Log.WriteLine(eLog.Default, "FAILED creating package at: {0}", m_pkgDir);
                JobQueue.ShowErrorDialog("Marketplace_Package_CreateError", _data);
            }
            m_windowMan.CompleteProgressBar("Export");
        }

        void ShowUploadPackageDialog(string _file, NameValueCollection _nvc, string _packageName, string _packageVersion)
        {
            // The first gadget of the PackageUpload layout is used as the window. Its label is
            // filled with the package ID and version, and its progress bar is handed to the
            // upload.
            IGadget gadget = m_windowMan.CreateLayout("PackageUpload")[0];
            Window uploadWin = gadget as Window;
            uploadWin.FindGadget<Label>("message_label").LocalisationArguments = new[]
            {_packageName, _packageVersion};
            ProgressBar pbar = uploadWin.FindGadget<ProgressBar>("progress_bar");
            m_windowMan.AddWindow(uploadWin, false);
            m_windowMan.SetFocus(uploadWin, true);

            // Only an update of an existing package uploads here; a new package ID has no store
            // asset to post a version to, so the dialog closes and the failure is shown.
            if (!m_packageSelector.CreateNewPackage)
            {
                DoUploadPackageTUS(_file, _nvc, pbar, uploadWin);
            }
            else
            {
                uploadWin.Close();
                m_bPackageCreateInProgress = false;
                MessageDialog.ShowWarning("Dialog_Error", "MPackage_UploadFailed", new[] { _packageName });
            }
        }

        /// <summary>
        /// Two stages run in order. First, a TUS upload of the zip to the files endpoint is created
        /// and then transferred on a background task. Second, after a short pause, the version
        /// metadata that references the uploaded file token is posted. Closing the upload window
        /// while the transfer is running cancels it.
        /// </summary>
        void DoUploadPackageTUS(string _file, NameValueCollection nvc, ProgressBar _pbar, Window _uploadWin)
        {
            var tc = new TusClient.TusClient();

            System.IO.FileInfo fi = new System.IO.FileInfo(_file);
            string tusURL = MacroExpansion.Expand("${marketplaceAPIURI}/files");
            string fileUrl;
            int assetId;
            string json;
            try
            {
                // Example: if tusURL expands to ".../files" and Create returns ".../files/abc",
                // Remove drops the base plus one separator character, leaving the token "abc".
                fileUrl = tc.Create(tusURL, fi);
                string fileToken = fileUrl.Remove(0, tusURL.Length + 1);
                // save to make sure we have a token
                assetId = m_packageSelector.SelectedPackageItem.AssetId;
                json = MakeJson(fileToken);
            }
            catch (Exception ex)
            {
                _uploadWin.Close();
                m_bPackageCreateInProgress = false;
                MessageDialog.ShowWarning("Dialog_Error", "MPackage_UploadFailed", new[] { ex.Message });
                return;
            }

            // Progress events are handed to the UI thread. The transfer fills the bar up to 80%;
            // for example, 5 of 10 MB gives 0.5, shown as 0.4.
            tc.Uploading += (bytesTransferred, bytesTotal) =>
            {
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    float percent = (float)bytesTransferred / (float)bytesTotal;
                    Console.WriteLine("Up {0:0.00}% {1} of {2}", percent * 100.0f, bytesTransferred, bytesTotal);
                    _pbar.ProgressValue = percent * 0.8f; // 80%
                });
            };

            Console.WriteLine("upload begin");
            Console.WriteLine("\tfile: {0}", _file);
            Console.WriteLine("\tfileUrl:{0}", fileUrl);

            bool bCancelled = false;
            // The task is created but started only after the close handler below is registered, so
            // closing the window can cancel even an early transfer.
            Task tsk = new Task(() =>
            {
		        bool bSuccess = true;
                string errorMsg = String.Empty;
                // execute the upload request.
                try
                {
                    tc.Upload(fileUrl, fi);
                } catch (Exception ex)
                {
                    Console.WriteLine("exception: {0}", ex.Message);
                    errorMsg = ex.Message;
                    bSuccess = false;
                }

                Console.WriteLine("Upload complete:{0} {1}", bSuccess, errorMsg);
                if (bSuccess)
                {
                    // check the upload finished
                    try
                    {
                        // The HEAD check only logs the server's upload-length and upload-offset;
                        // "?" and "??" mark missing headers. Neither its result nor its failure
                        // changes bSuccess.
                        TusClient.TusHTTPResponse resp = tc.Head(fileUrl);
                        string upLength = "?";
                        string upOffset = "??";
                        if (resp.Headers.ContainsKey("upload-length"))
                        {
                            upLength = resp.Headers["upload-length"];
                        }

                        if (resp.Headers.ContainsKey("upload-offset"))
                        {
                            upOffset = resp.Headers["upload-offset"];
                        }

                        Log.WriteLine(eLog.Default,
                            "Tus Head response: upload-length:{0} upload-offset:{1} StatusCode:{2}", upLength,
                            upOffset, resp.StatusCode);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine(eLog.Default, "Tus Head exception: {0}", ex.Message);
                    }
                }


                // 90% marks the end of the transfer; the metadata post and the closing of the
                // dialog make up the rest.
                _pbar.ProgressValue = 0.9f; // 90%
                // Nulling the client stops the close handler from calling Cancel once the transfer
                // is over, including when the window is closed below on completion.
                tc = null;
                if (bSuccess)
                {
                    // Marketplace api goes haywire if we do the final 'create package asset' without letting
                    // it have a few seconds to do something
                    // if we leave it a few seconds all is well.
                    System.Threading.Thread.Sleep(2000);
                    // The post reuses errorMsg by ref, so its failure text replaces the empty
                    // upload message.
                    bSuccess = PostPackageMetadata(assetId, json, ref errorMsg);
                }

                // The ending runs on the UI thread. It closes the window if it is still open and
                // clears the flag. On success it opens the asset's versions page and closes the
                // exporter; on failure it shows the error and leaves the export tab open.
                WindowManager.OnPostLayout.DoOnce(() =>
                {
			        if (!_uploadWin.Destroyed)
		                _uploadWin.Close();
		            m_bPackageCreateInProgress = false;
		            if (bSuccess)
                    {
                        MessageDialog.ShowSuccess("Dialog_Success", "MPackage_UploadSuccess");
                        PublisherPackageItem m_pkgItem = m_packageSelector.SelectedPackageItem;
                        StudioConsole.WriteLine(string.Format("Package upload successful: {0} version:{1}",
                            m_pkgItem.PackageID, m_pkgItem.Version));

                        // open the asset's versions page so the new package version shows
                        string assetUrl = string.Format("{0}/publishers/tools/assets/{1}/versions",
                            MacroExpansion.Expand("${marketplaceURI}"), assetId.ToString());
                        Console.WriteLine("Show asset url:" + assetUrl);
                        IDE.OpenBrowser(assetUrl, true);
                        CloseExporter();
                    }
                    else
                    {
                        MessageDialog.ShowWarning("Dialog_Error", "MPackage_UploadFailed", new[] { errorMsg });
                    }
                });
            });
            // Registered for every close, including the programmatic ones above; the null check
            // keeps finished or failed uploads from being cancelled.
            _uploadWin.OnCloseBegin.DoEveryTime(() =>
            {
                if (tc != null)
                {
                    Console.WriteLine("cancelling upload...");
                    bCancelled = true;
                    tc.Cancel();
                }
            });
            tsk.Start();
        }

        /// <summary>
        /// Builds a JSON:API body from nested anonymous objects whose property names become keys:
        /// data.attributes holds version, file token, ideVersion and changelog, and
        /// data.relationships.asset.data holds type "asset" and the asset ID as a string.
        /// </summary>
        string MakeJson(string fileToken)
        {
            PublisherPackageItem m_pkgItem = m_packageSelector.SelectedPackageItem;
            string version = m_pkgItem.Version;
            int id = m_pkgItem.AssetId;
            string changelog = m_packageSelector.PackageChangelog;

            string newJson = JObject.FromObject(new
                {data = new
                    {attributes = 
                        new
                        {
                            version = version,
                            file = fileToken,
                            ideVersion = kIDEPackageVersion,
                            changelog = changelog,
                        },
                    relationships =
                        new {asset =
                        new {data = new
                        {type = "asset",
                         id = id.ToString(),
                    }}}}}).ToString();
            Console.WriteLine("Post Json:");
            Console.WriteLine(newJson);
            return newJson;
        }

        /// <summary>
        /// The access token is refreshed first. If that fails, the localised failure text is
        /// returned and no request is sent. On success the response body is logged only when HTTP
        /// logging is on and the body is not empty.
        /// </summary>
        bool PostPackageMetadata(int _assetId, string _json, ref string _errorMessage)
        {
            string postUrl = MacroExpansion.Expand("${marketplaceAPIURI}/publisher/v1/asset-versions");

            if(!IDE.CurrentUser.RefreshAccessToken())
            {
                _errorMessage = Language.GetString("UserLogin_AccessTokenGetFail");
                return false;
            }

            string response = String.Empty;
            bool bres = SendRequest(postUrl, _json, "POST", out response, out _errorMessage);

            if (bres)
            {
                if (!string.IsNullOrEmpty(response))
                {
                    if (HttpLogging)
                    {
                        Log.WriteLine(eLog.Critical, "PostPackageMetadata success response:");
                        Log.WriteLine(eLog.Critical, response);
                    }
                }
            }
            else
            {
                Log.WriteLine(eLog.Default, "PostPackageMetadata error:{0}", _errorMessage);
            }

            return bres;
        }

        /// <summary>
        /// Sends _json as the body with a bearer token, the UI language and the JSON:API content
        /// type. It returns true only when a response body was read. On a WebException, the first
        /// error detail parsed from the error body is appended to _errorMessage, and _response
        /// holds the error body instead of the reply.
        /// </summary>
        bool SendRequest(string postUrl, string _json, string _requestMethod, out string _response, out string _errorMessage)
        {
            string strExpanded = MacroExpansion.Expand(postUrl);
            HttpWebRequest hwr = (HttpWebRequest)HttpUtil.CreateWebRequest(strExpanded);

            string accessToken = IDE.CurrentUser.AccessToken;
            hwr.Headers.Add("Authorization", "Bearer " + accessToken);
            string languageCode = Language.GetLanguageCode();
            hwr.Headers.Add(HttpRequestHeader.AcceptLanguage, languageCode);

            hwr.Method = _requestMethod;

            // ContentLength counts UTF-8 bytes, not characters; for example, "é" is one character
            // but two bytes. HttpWebRequest needs it set before GetRequestStream.
            byte[] data = Encoding.UTF8.GetBytes(_json);
            hwr.ContentLength = data.Length;
            hwr.ContentType = "application/vnd.api+json";

            bool bSuccess = false;
            _response = null;
            _errorMessage = string.Empty;
            string rtnData = string.Empty;
            string errorBody = string.Empty;

            try
            {
                using (Stream sw = hwr.GetRequestStream())
                {
                    sw.Write(data, 0, data.Length);
                }

                if (HttpLogging)
                    HttpUtil.LogWebRequest(hwr, data);

                using(WebResponse hwrResponse = hwr.GetResponse())
                {
                    if(hwrResponse != null)
                    {
                        using(StreamReader sr = new StreamReader(hwrResponse.GetResponseStream()))
                        {
                            rtnData = sr.ReadToEnd();
                            bSuccess = true; 
                        }
                    }
                }
            }
            catch(WebException ex)
            {
                _errorMessage = ex.Message;
                Log.WriteLine(eLog.Critical, "PackageExporter.SendRequest WebException: {0}",
                    ex.ToString());
                // A WebException may come with or without a server response; only a response with
                // a body can supply error detail for the message.
                WebResponse errResp = ex.Response;
                if (errResp != null)
                {
                    if (HttpLogging)
                    {
                        HttpWebResponse httpResponse = errResp as HttpWebResponse;
                        if (httpResponse != null)
                        {
                            Console.WriteLine("StatusCode:{0} {1}", httpResponse.StatusCode, httpResponse.StatusDescription);
                        }

                        Log.WriteLine(eLog.Critical, "Response Headers were - ");
                        for (int i = 0; i < errResp.Headers.Count; i++)
                        {
                            Log.WriteLine(eLog.Critical, "{0} :: \"{1}\" = \"{2}\"", i, errResp.Headers.Keys[i], errResp.Headers[i]);
                        }
                    }
                    if (errResp.GetResponseStream() != null)
                    {
                        errorBody = new StreamReader(errResp.GetResponseStream()).ReadToEnd();
                    }
                }
            }
            catch(Exception ex)
            {
                _errorMessage = ex.Message;
                Log.WriteLine(eLog.Default, "PackageExporter.SendRequest exception: {0}",
                    ex.ToString());
            }

            // Parsing is kept separate so that a malformed error body is only logged and the
            // original exception message is kept.
            try
            {
                if (string.IsNullOrEmpty(errorBody) == false)
                {
                    Log.WriteLine(eLog.Critical, errorBody);
                    ErrorResponse response = JsonConvert.DeserializeObject<ErrorResponse>(errorBody);
                    var errors = response?.errors;
                    if (errors != null && errors.Length > 0)
                    {
                        // Only the first error's detail is used, and only when it is non-empty,
                        // after a line break.
                        string errorDetail = errors[0].detail;
                        if (string.IsNullOrEmpty(errorDetail) == false)
                        {
                            _errorMessage += Environment.NewLine + errorDetail;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log.WriteLine(eLog.Default, "PackageExporter.SendRequest:Error parsing response: {0}",
                    ex.ToString());
            }
            _response = bSuccess ? rtnData : errorBody;

            return bSuccess;
        }

        /// <summary>
        /// Serializes the package, reformats the JSON, then writes it asynchronously to m_pkgDir;
        /// both file callbacks report to the job queue, with write errors wrapped as
        /// Marketplace_Package_GenericError.
        /// </summary>
        void WritePackageFile(AssetPackage _pak, JobResultCallback _result)
        {
            string json = JsonHelper.Serialize(_pak);
            // this will currently be formatted after writing the file unless there are newtonsoft json serialise/deserialise problems line breaks inside json string data
            // and internal quotes etc all think they are opened objects and make the whole thing look very wrong
            json = JsonHelper.FormatJson(json, true);
            FileAPI.FileSystem.WriteText(RalvoVel.Combine(m_pkgDir, kPackageFile), json, (_res,_ud)=>{_result(true, null);},
                (FileError _res, string _message, object _ud) =>
                {
                    _result(false, new ErrorResult("Marketplace_Package_GenericError", _message));
                });
        }

        /// <summary>
        /// The certificate settings are read again at job time, so a path changed or removed since
        /// CreatePackage is caught here. CreateManifest receives the job callback and reports
        /// completion itself.
        /// </summary>
        void WriteManifest(JobResultCallback _result)
        {
            var package = new PackageManifest();

            string certFile = MarketplacePackageModule.MarketplaceSettings.CertSettings.CertificateFile;
            string pwd = MarketplacePackageModule.MarketplaceSettings.CertSettings.CertificatePassword;

            if (string.IsNullOrEmpty(certFile))
            {
                // Unlike the missing-file case below, this reports the bare localisation key
                // rather than an ErrorResult.
                _result(false, "Marketplace_Package_CertSettingsMissing");
                return;
            }

            var fileResult = FileSystem.FileExists(certFile).wait();
            if (fileResult != FileError.NoError)
            {
                _result(false, new ErrorResult("Marketplace_Package_CertFileMissing", certFile));
                return;
            }

            package.CreateManifest(m_pkgDir, certFile, pwd, _result);
        }

        /// <summary>
        /// Local packages go to the path chosen in the save dialog. Marketplace packages go to
        /// &lt;package folder&gt;/&lt;id&gt;.yymps, and the folder is created if it is missing. Any
        /// existing file at the destination is deleted before compressing.
        /// </summary>
        void ZipPackage(JobResultCallback _result)
        {
            string tempDir = "";
            string packageFolder = MacroExpansion.Expand(MarketplacePackageModule.GetPackageFolder()) ;
            string packageId = m_packageSelector.SelectedPackageItem.PackageID;
            string saveLocation;
            // package into zip
            if (m_bLocalPackage)
            {
                saveLocation = m_localPackageSavePath;
            }
            else
            {
				if (FileAPI.FileSystem.DirectoryExists(packageFolder).wait() != FileError.NoError)
				{
					FileAPI.FileSystem.CreateDirectory(packageFolder).wait();
				}
				saveLocation = RalvoVel.Combine(packageFolder, packageId + ".yymps");
			}

            FileIO.DeleteFile(saveLocation);

            string zipFromDir;
            zipFromDir = MacroExpansion.Expand(m_pkgDir);
            // Set before compressing, so m_pkgFile names the target even if zipping fails.
            m_pkgFile = saveLocation;
            bool bResult = ZipUtil.CompressDirectoryToZip(saveLocation, zipFromDir, null, ref tempDir);

            if (!bResult)
            {
                // Whatever CompressDirectoryToZip leaves in tempDir becomes the error's argument.
                ErrorResult er = new ErrorResult("Marketplace_Package_GenericError", tempDir);
                _result(bResult, er);
                return;
            }

            // Marketplace builds also keep a copy of the package description next to the zip as
            // <id>_assetpackage.yy, replacing any older copy.
            if (m_bLocalPackage == false)
            {
                var mfStr = RalvoVel.Combine(m_pkgDir, kPackageFile);
                string destFile = RalvoVel.Combine(packageFolder, packageId + "_assetpackage.yy");
                FileAPI.FileSystem.DeleteFile(destFile).wait();
                FileAPI.FileSystem.CopyFile(mfStr, destFile).wait();
            }

            _result(true, null);
        }

        /// <summary>
        /// Notifies both selectors, closes the tab if it is still alive and resets the fields, so
        /// the next ShowPackageSelector builds fresh selectors and a new tab. It also clears the
        /// in-progress flag.
        /// </summary>
        protected void CloseExporter()
        {
            if(m_packageSelector != null)
            {
                m_packageSelector.OnClose();
            }
            if (m_resSelector != null)
            {
                m_resSelector.OnClose();
            }

            if (m_activeTab != null && !m_activeTab.Destroyed)
            {
                m_activeTab.TabControlGadget.CloseTab(m_activeTab);
            }
            m_activeTab = null;
            m_packageSelector = null;
            m_resSelector = null;
            m_bPackageCreateInProgress = false;
        }
    }
}
