/*
 * Model for a GMMacros resource, which stores no properties of its own and forwards copy, cleanup
 * and config work to GMResource_Model. Its controller and view are built lazily on first access
 * through CreateAccess. Its real work is Finalise. Finalise reads each config's macro file, turns
 * the first '=' of every "#macro" line into a space, and queues the text as files of a new script
 * resource on one source-control action. It removes this resource only when every read succeeded.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.FileAPI;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.MVCFormat
{
    // A Model class stores the internal state of the object.
    [DataContract]
    public class GMMacros_Model : GMResource_Model
    {
        /// <summary>
        /// Parsed afresh on every read. The two new-resource constructors stamp this version; the
        /// cloning constructor does not assign it.
        /// </summary>
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

        #region Accessors
        public GMMacros_Controller controller
        {
            get
            {
                // Lazy creation: the first read builds the controller through CreateController,
                // and later reads reuse m_controller.
                if (m_controller == null){ CreateController(); }
                return m_controller as GMMacros_Controller;
            }
        }

        public GMMacros_View view
        {
            get
            {
                if (m_view == null) { CreateView(); }
                return m_view as GMMacros_View;
            }
        }

        public Type parentType { get { return typeof(GMResource_Model); } }
        public GMResource_Model parent { get { return this; } }
        #endregion

        #region Constructor / Copy
        public GMMacros_Model() : base()
        {
            m_modelName = "GMMacros";
            m_mvcversion = LatestMVCVersion;
        }

        public GMMacros_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            m_modelName = "GMMacros";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Cloning constructor. It sets the model name but, unlike the other two, does not assign
        /// m_mvcversion here.
        /// </summary>
        public GMMacros_Model(Guid _id, ModelManager _pModelManager, GMMacros_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMMacros";
        }

        /// <summary>
        /// Copy the provided model to this one.
        /// </summary>
        /// <param name="_copyModel">The model to be copied to this one</param>
        /// <param name="_sendEvents">Whether to send events to the view for changes.</param>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);
        }

        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);
        }
        #endregion

        public override List<ModelBase> AllSubMVCModels()
        {
            return base.AllSubMVCModels();
        }

        #region Creation/deletion methods
        protected override void CreateController()
        {
            // The type passed here is what the controller getter casts m_controller to, so the two
            // must stay in step.
            m_controller = CreateAccess(typeof(GMMacros_Controller));
        }

        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMMacros_View));
        }

        internal override void DeleteMVCObjectReferences()
        {
            base.DeleteMVCObjectReferences();
        }

        internal override void DestroyMVCObjectReferences()
        {
            base.DestroyMVCObjectReferences();
        }

        internal override void DisposeMVCObjectReferences()
        {
            base.DisposeMVCObjectReferences();
        }

        internal override void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

        /// <summary>
        /// Left empty, so no config function calls are handled at this level.
        /// </summary>
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
        }

        /// <summary>
        /// Empty, so nothing is added to _configDeltas for sub-models.
        /// </summary>
        protected override void AddSubMVCDeltas(System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }
        #endregion

        /// <summary>
        /// Turns this macros resource into a script resource with the same name. It writes
        /// converted text for each config, deletes this resource (kept if a macro file could not be
        /// read), and only then runs the base Finalise.
        /// </summary>
        public override void Finalise()
        {
            // The script resource is created and registered first so that its id exists for the
            // path lookups below.
            GMScript_Model scriptResource = IDE.ModelManager.CreateObject<GMScript_Model>("GMScript");
            scriptResource.name = name;
            SolbeTec.MVC.ResourceManager.AddResource(scriptResource, true);

            SourceControlAction sca = new SourceControlAction("Macros: Copy to script resource", null);
            List<string> macroPathsFrom = new List<string>();
            bool readFailed = false;
            // macroPathsFrom skips any config whose macro file was already converted, so a shared
            // file is read once. Only the first config that resolves to it gets a save path
            // written.
            foreach (string config in MVC.ConfigTree.GetAvailableConfigs())
            {
                var macroPath = SolbeTec.MVC.ResourceManager.GetMacrosPath(id, config, false);
                if (!macroPathsFrom.Contains(macroPath))
                {
                    macroPathsFrom.Add(macroPath);
                    // The script path always uses the "default" config. GetConfigSavePath then
                    // derives the per-config location from it.
                    var scriptPath = SolbeTec.MVC.ResourceManager.GetScriptPath(scriptResource.id, "default", false);
                    var savePath = SolbeTec.MVC.ResourceManager.GetConfigSavePath(scriptResource.id, scriptPath, true, config);

                    // Check if directory exists, if not add it
                    var savePathDir = SolbeTec.Core.Utils.RalvoVel.GetDirectoryName(savePath);
                    // Any result other than NoError triggers directory creation, and that covers
                    // errors other than a missing folder too. The creation runs in its own action,
                    // which is ended straight away.
                    if (FileSystem.DirectoryExists(savePathDir).wait() != global::Core.CoreOS.FileAPI.FileError.NoError)
                    {
                        SourceControlAction sca1 = new SourceControlAction("Macros: Create script resource directory", null);
                        sca1.AddDirectory(savePathDir);
                        sca1.End(true);
                    }

                    // ReadText gets a success callback with the file text in x, and a failure
                    // callback. .wait() blocks until one of them has run, so readFailed and sca
                    // are updated before the next config starts.
                    FileSystem.ReadText(macroPath, (x, y) =>
                    {
                        System.Text.StringBuilder content = new System.Text.StringBuilder();
                        using (var reader = new System.IO.StringReader(x.ToString()))
                        {
                            string line = string.Empty;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Worked example: "#macroA=B=C" gives str "A=B=C" and index 1, and
                                // writes "#macro A B=C", so only the first '=' becomes a space.
                                // With "#macro X=1" the leading space is kept, giving "#macro  X
                                // 1".
                                if (line.StartsWith("#macro"))
                                {
                                    var str = line.Substring(6);
                                    // A bare "#macro", or one with no '=', is dropped from the
                                    // output entirely rather than copied.
                                    if (!string.IsNullOrEmpty(str))
                                    {
                                        var index = str.IndexOf('=');
                                        if (index >= 0)
                                        {
                                            content.Append("#macro ");
                                            content.Append(str.Substring(0, index));
                                            content.Append(" ");
                                            content.Append(str.Substring(index+1));
                                            content.AppendLine();
                                        }
                                    }
                                }
                                else
                                {
                                    // Every non-macro line is copied unchanged, ending with
                                    // AppendLine's newline in place of its original ending.
                                    content.AppendLine(line);
                                }
                            }
                        }
                        // The converted text is queued on the shared action sca, which is ended
                        // once after the loop.
                        sca.AddNewTextFile(savePath, content.ToString());
                    },
                    (x, y, z) =>
                    {
                        // A file that cannot be read is logged. Conversion goes on with the
                        // other configs, but the resource is then kept so its macros are not lost.
                        SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Spam, "Failed to read .yym macro file for conversion {0} to {1}", macroPath, savePath);
                        readFailed = true;
                        return;
                    }).wait();
                }
            }
            // Ends the shared action once, after every config has been processed, including when a
            // read failed.
            sca.End(true);

            // Finally delete the .yym resource as no longer needed, unless a macro file could not be converted
            if (!readFailed)
            {
                // Deletion runs only when every read succeeded. The new script resource is kept
                // either way.
                SolbeTec.MVC.ResourceManager.DeleteResource(id, true, true, false);
            }

            // Now do the other parts that it would've done
            base.Finalise();
        }

        /// <summary>
        /// Typed Clone that hides the base one. It yields null if the base clone is not a
        /// GMMacros_Model.
        /// </summary>
        public new GMMacros_Model Clone()
        {
            return base.Clone() as GMMacros_Model;
        }
    }
}
