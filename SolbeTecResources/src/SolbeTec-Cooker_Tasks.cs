/*
 * Defines the project resources for scripts, shaders, sounds, texture groups and timelines. Each
 * one builds its folder and file names from the resource name and lists the relative files it owns
 * through GetAllFilePaths. On rename, each moves those files with RenameResourceFile, but only
 * after base.Rename succeeds. Property reads and writes go through the GetValue and SetValue
 * helpers (or their config variants) so that edits raise change notifications. Scripts and shaders
 * expose their source files as DocumentLinks, and PostDuplicate moves files still named after the
 * source resource. The timeline acts as a container of its moments and their event code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    /// <summary>
    /// A code resource kept as a single source file, with an extra layout file when isDnD is set;
    /// the file extension depends on the project's isEcma flag.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    [InspectableLayout(FillLayout = true)]
    public class GMScript : ResourceBase, IProvideText
    {
        /// <summary>
        /// Controls whether GetAllFilePaths and Rename also handle the ".dnd" layout file that sits
        /// beside the script file.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [InspectableIgnore]
        public bool isDnD
        {
            get { return this.GetValue(mIsDnD); }
            set { this.SetValueAndThrowChange(value, ref mIsDnD); }
        }
        private bool mIsDnD;

        [System.Runtime.Serialization.DataMember]
        [InspectableIgnore]
        public bool isCompatibility
        {
            get { return this.GetValue(mIsCompatibility); }
            set { this.SetValueAndThrowChange(value, ref mIsCompatibility); }
        }
        private bool mIsCompatibility;

        /// <summary>
        /// Absolute path of the script source: the project file's folder, then GetDirectory, then
        /// GetScriptPath; for a script named "scr_a" in a non-Ecma project the part below the
        /// project folder is scripts/scr_a/scr_a.gml.
        /// </summary>
        [Inspectable("Inspector_Script", CustomLayout = "Inspector_DocPreview", AllowCoalesce = false)]
        public string ScriptPath => FileIO.PathCombine(FileIO.FolderName(ProjectInfo.GetProjectPath(project)), GetDirectory(), GetScriptPath());

        /// <summary>
        /// A passed _name takes precedence over the current name, which lets Rename and
        /// PostDuplicate build paths for a name the resource no longer has; a null name yields the
        /// bare "scripts" folder.
        /// </summary>
        public override string GetDirectory(string _name = null) => FileIO.PathCombine("scripts", _name ?? name ?? string.Empty);
        /// <summary>
        /// Reads project.isEcma, so a project must be set; "scr_a" becomes "scr_a.js" in an Ecma
        /// project and "scr_a.gml" otherwise.
        /// </summary>
        public string GetScriptPath(string _name = null) => (_name ?? name ?? string.Empty) + (project.isEcma ? ".js" : ".gml");
        /// <summary>The script's one source file, shown under the script's name; it has no document commands.</summary>
        public IReadOnlyList<DocumentLink> DocumentLinks => new[] { new DocumentLink(this, () => ScriptPath, name, Array.Empty<object>(), true, null) };
        /// <summary>
        /// Null for all four commands means the editor offers no create, delete or context menu
        /// actions, and no property source, for this script's document.
        /// </summary>
        public string? CreateNewDocumentCommand => null;
        public string? DeleteDocumentCommand => null;
        public string? DocumentContextMenuCommand => null;
        public string? DocumentLinksSourceProperty => null;
        /// <summary>
        /// The layout file keeps the full script file name and adds ".dnd", for example
        /// "scr_a.gml.dnd".
        /// </summary>
        public string GetDnDLayoutPath(string _name = null) => GetScriptPath(_name) + ".dnd";

        /// <summary>
        /// Paths are relative to the project folder: the resource's own path first, then the source
        /// file, then the layout file only when isDnD is set.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            List<string> files = new List<string>()
            {
                path,
                FileIO.PathCombine(GetDirectory(), GetScriptPath())
            };
            if (isDnD) files.Add(FileIO.PathCombine(GetDirectory(), GetDnDLayoutPath()));
            return files;
        }

        protected override bool Rename(string _newName)
        {
            // Inactive resources and read-only projects report success without moving any file.
            if(!IsActive || project?.isReadOnly == true) return true;

            // Captured before base.Rename so that the old file names can still be built once the
            // rename has gone through.
            string originalScriptName = name;
            if(base.Rename(_newName))
            {
                string f = GetScriptPath(originalScriptName);
                string t = GetScriptPath(_newName);

                // If a file move fails this returns false even though base.Rename already
                // succeeded; for DnD scripts the source file has already moved by the time the
                // layout file is tried.
                if(!RenameResourceFile(_newName, f, t)) return false;

                if (isDnD)
                {
                    f = GetDnDLayoutPath(originalScriptName);
                    t = GetDnDLayoutPath(_newName);
                    if (!RenameResourceFile(_newName, f, t)) return false;
                }

                return true;
            }
            return false;
        }

        // Sometimes, GM will save a script and update the ID, but not change the name of the file.  This has two knock on
        // affects, first, if we have renamed the script since the last save, our file will not be found so we will have to
        // try and re-create it, and, if it contains a #region, we will fail.  This isn't a perfect solution but hopefully
        // it will help.
        public override void PostDuplicate(ResourceBase _from)
        {
            string root = FileIO.FolderName(ProjectInfo.GetProjectPath(project));

            // Both paths sit in this resource's directory; duplicating "scr_a" as "scr_b" checks
            // scripts/scr_b/scr_a.gml and moves it to scripts/scr_b/scr_b.gml.
            string badPath = FileIO.PathCombine(root, GetDirectory(), GetScriptPath(_from.name));
            string goodPath = FileIO.PathCombine(root, GetDirectory(), GetScriptPath());

            // The target name is deleted first so the move has a free destination. If no file
            // exists under the source's name, the target is kept.
            if (FileIO.CheckFileExists(badPath))
            {
                FileIO.DeleteFile(goodPath);
                FileIO.MoveFile(badPath, goodPath);
            }
        }
    }

    /// <summary>
    /// A shader resource made of a vertex file and a fragment file that share a folder named after
    /// the shader.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    [InspectableLayout(FillLayout = true)]
    public class GMShader : ResourceBase, IProvideText
    {
        /// <summary>A shader source file the code editor opens by its path (not a resource of the project).</summary>
        public class GMShader_FilesystemLink : ResourceBase
        {
            /// <summary>
            /// Refreshed from the path delegate every time Link runs, so after a rename it follows
            /// the current file name.
            /// </summary>
            public string Path { get; set; }
        }

        /// <summary>
        /// New shaders start as GLSLES until the serialised type is set.
        /// </summary>
        private eShaderType mType = eShaderType.GLSLES;

        [System.Runtime.Serialization.DataMember]
        public eShaderType type
        {
            get { return this.GetValue(mType); }
            set { this.SetValueAndThrowChange(value, ref mType); }
        }

        public override string GetDirectory(string _name = null) => FileIO.PathCombine("shaders", _name ?? name ?? string.Empty);
        /// <summary>
        /// The two stages differ only by extension, so "sh_blur" owns "sh_blur.vsh" and
        /// "sh_blur.fsh".
        /// </summary>
        public string GetVertexShader(string _name = null) => (_name ?? name ?? string.Empty) + ".vsh";
        public string GetFragmentShader(string _name = null) => (_name ?? name ?? string.Empty) + ".fsh";

        [Inspectable("GMShader_VertexShaderPath", CustomLayout = "Inspector_DocPreview", AllowCoalesce = false)]
        public string VertexShaderPath => FileIO.PathCombine(FileIO.FolderName(ProjectInfo.GetProjectPath(project)), GetDirectory(), GetVertexShader());
        [Inspectable("GMShader_FragmentShaderPath", CustomLayout = "Inspector_DocPreview", AllowCoalesce = false)]
        public string FragmentShaderPath => FileIO.PathCombine(FileIO.FolderName(ProjectInfo.GetProjectPath(project)), GetDirectory(), GetFragmentShader());
        /// <summary>The vertex then the fragment source, each on a link of its file owned by the shader (the code editor keeps a document per link resource).</summary>
        public IReadOnlyList<DocumentLink> DocumentLinks => new[] { Link(ref m_vertexLink, () => VertexShaderPath, "GMShader_VertexShaderPath"), Link(ref m_fragmentLink, () => FragmentShaderPath, "GMShader_FragmentShaderPath") };
        /// <summary>
        /// Created lazily and then reused on every read of DocumentLinks, so each stage keeps the
        /// same link resource and therefore the same editor document.
        /// </summary>
        private GMShader_FilesystemLink m_vertexLink, m_fragmentLink;
        /// <summary>
        /// Creates the link on first use with this shader as Owner, then always copies in the
        /// current path; the delegate is also handed to DocumentLink so it can re-evaluate the path
        /// later.
        /// </summary>
        private DocumentLink Link(ref GMShader_FilesystemLink _link, Func<string> _path, string _name)
        {
            (_link ??= new GMShader_FilesystemLink { Owner = this }).Path = _path();
            return new DocumentLink(_link, _path, _name, Array.Empty<object>(), false, null);
        }
        public string? CreateNewDocumentCommand => null;
        public string? DeleteDocumentCommand => null;
        public string? DocumentContextMenuCommand => null;
        public string? DocumentLinksSourceProperty => null;
        /// <summary>
        /// The resource path comes first, then the vertex file, then the fragment file, all
        /// relative to the project folder.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            List<string> files = new List<string>()
            {
                path,
                FileIO.PathCombine(GetDirectory(), GetVertexShader()),
                FileIO.PathCombine(GetDirectory(), GetFragmentShader())
            };
            return files;
        }
        protected override bool Rename(string _newName)
        {
            // Inactive resources and read-only projects report success without touching files.
            if (!IsActive || project?.isReadOnly == true) return true;

            string originalScriptName = name;
            string projectPath = FileIO.FolderName(ProjectInfo.GetProjectPath(project));

            if (base.Rename(_newName))
            {
                // With no previous name there are no existing files to move, so the rename counts
                // as done.
                if (originalScriptName == null) return true;

                string vOriginal = GetVertexShader(originalScriptName);
                string vRenamed = GetVertexShader(_newName);
                string fOriginial = GetFragmentShader(originalScriptName);
                string fRenamed = GetFragmentShader(_newName);

                // The vertex file is moved first; if the fragment move then fails, the vertex file
                // keeps its new name while the method returns false.
                if (!RenameResourceFile(_newName, vOriginal, vRenamed)) return false;
                if (!RenameResourceFile(_newName, fOriginial, fRenamed)) return false;

                return true;
            }
            return false;
        }
        // Sometimes, GM will save a shader and update the ID, but not change the name of the file.  This has two knock on
        // affects, first, if we have renamed the shader since the last save, our files will not be found so we will have to
        // try and re-create it, and, if it contains a #region, we will fail.  This isn't a perfect solution but hopefully
        // it will help.
        public override void PostDuplicate(ResourceBase _from)
        {
            string root = FileIO.FolderName(ProjectInfo.GetProjectPath(project));

            string badVert = FileIO.PathCombine(root, GetDirectory(), GetVertexShader(_from.name));
            string goodVert = FileIO.PathCombine(root, GetDirectory(), GetVertexShader());

            string badFrag = FileIO.PathCombine(root, GetDirectory(), GetFragmentShader(_from.name));
            string goodFrag = FileIO.PathCombine(root, GetDirectory(), GetFragmentShader());

            // Each shader stage is handled on its own, so a missing vertex or fragment file does
            // not stop the other from being moved. A stage with no file under the source's name
            // keeps its file.
            if(FileIO.CheckFileExists(goodVert) && FileIO.CheckFileExists(badVert)) FileIO.DeleteFile(goodVert);
            // This move runs whenever a file under the source's name exists, and any target
            // removed just above leaves its name free.
            if(FileIO.CheckFileExists(badVert)) FileIO.MoveFile(badVert, goodVert);
            // The fragment stage repeats the vertex logic on its own, so it does not depend on how
            // the vertex stage went.
            if (FileIO.CheckFileExists(goodFrag) && FileIO.CheckFileExists(badFrag)) FileIO.DeleteFile(goodFrag);
            if(FileIO.CheckFileExists(badFrag)) FileIO.MoveFile(badFrag, goodFrag);
        }
    }

    /// <summary>
    /// An audio resource holding one sound file named after the resource, plus export settings and
    /// a link to the audio group it belongs to.
    /// </summary>
    [InspectableClass]
    [System.Runtime.Serialization.DataContract]
    public class GMSound : ResourceBase
    {
        [System.Runtime.Serialization.DataMember]
        [Inspectable("SoundEditor_OggLabel", CustomLayout = "Inspector_Enum_Wrap", Order = 210, Category = "Inspector_Category_Attributes")]
        public eGMConversionMode conversionMode
        {
            get { return GetValue(mConversion); }
            set { SetValueAndThrowChangeIn(value, ref mConversion, this, "conversionMode", true); }
        }
        private eGMConversionMode mConversion;

        [System.Runtime.Serialization.DataMember]
        [Inspectable(CustomLayout = "Inspector_Vertical_Radio", Order = 200, Category = "Inspector_Category_Attributes")]
        public eGMSoundCompression compression
        {
            get { return GetValue(mCompression); }
            set { SetValueAndThrowChangeIn(value, ref mCompression, this, "compression", true); }
        }
        private eGMSoundCompression mCompression;

        /// <summary>
        /// The inspector limits the slider to 0 through 1, and new sounds start at full volume 1.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [InspectableRange(LocalisedName = "Sequence_Volume", CustomLayout = "Inspector_AlignedSlider_Float", Order = 100, Category = "Sequence_Volume", MinRange = 0f, MaxRange = 1f)]
        public float volume
        {
            get { return GetValue(mVolume); }
            set { SetValueAndThrowChangeIn(value, ref mVolume, this, "volume", true); }
        }
        private float mVolume = 1f;

        [System.Runtime.Serialization.DataMember]
        public bool preload
        {
            get { return GetValue(mPreload); }
            set { SetValueAndThrowChangeIn(value, ref mPreload, this, "preload", true); }
        }
        private bool mPreload;

        [System.Runtime.Serialization.DataMember]
        [Inspectable("Inspector_BitRate", Order = 330, CustomLayout = "Inspector_Sound_BitRate", Category = "Inspector_Category_TargetOptions")]
        public int bitRate
        {
            get { return GetValue(mBitRate); }
            set { SetValueAndThrowChangeIn(value, ref mBitRate, this, "bitRate", true); }
        }
        /// <summary>
        /// New sounds default to a 128 bit rate and, below, a 44100 sample rate and 16-bit depth.
        /// </summary>
        private int mBitRate = 128;

        [System.Runtime.Serialization.DataMember]
        [Inspectable("Inspector_SampleRate", Order = 310, CustomLayout = "Inspector_Sound_SampleRate", Category = "Inspector_Category_TargetOptions")]
        public int sampleRate
        {
            get { return GetValue(mSampleRate); }
            set { SetValueAndThrowChangeIn(value, ref mSampleRate, this, "sampleRate", true); }
        }
        public int mSampleRate = 44100;

        [System.Runtime.Serialization.DataMember]
        [Inspectable("Inspector_SoundOutput", Order = 300, Category = "Inspector_Category_TargetOptions")]
        public eGMSoundType type
        {
            get { return GetValue(mType); }
            set { SetValueAndThrowChangeIn(value, ref mType, this, "type", true); }
        }
        private eGMSoundType mType;

        [System.Runtime.Serialization.DataMember]
        [Inspectable("Inspector_SoundQuality", Order = 320, Category = "Inspector_Category_TargetOptions")]
        public eGMSoundBitDepth bitDepth
        {
            get { return GetValue(mBitDepth); }
            set { SetValueAndThrowChangeIn(value, ref mBitDepth, this, "bitDepth", true); }
        }
        private eGMSoundBitDepth mBitDepth = eGMSoundBitDepth._16bit;

        [System.Runtime.Serialization.DataMember]
        [Inspectable("Inspector_Group", CustomLayout = "Inspector_AudioGroupGadget", Order = 410, Category = "Inspector_Category_AudioGroup")]
        [Newtonsoft.Json.JsonConverter(typeof(ResourceLinkConverter))]
        public GMAudioGroup audioGroupId
        {
            // Uses the config-aware getter and the resource-reference updater, and the JSON
            // converter writes the group as a resource link rather than as a nested object.
            get { return this.GetConfigValue(mAudioGroup); }
            set { this.UpdateConfigResourceReference(value, ref mAudioGroup); }
        }
        private GMAudioGroup mAudioGroup;

        [System.Runtime.Serialization.DataMember]
        public string soundFile
        {
            get { return GetValue(mSoundFile); }
            // The value first goes through FileIO.ResourceReferencePath, and the "Always" setter
            // raises a change even when the stored value comes out the same.
            set { SetValueAndAlwaysThrowChangeIn(FileIO.ResourceReferencePath(value), ref mSoundFile, this, "soundFile", true); }
        }
        private string mSoundFile = string.Empty;

        [System.Runtime.Serialization.DataMember]
        public float duration
        {
            get { return GetValue(mDuration); }
            set { SetValueAndThrowChangeIn(value, ref mDuration, this, "duration", true); }
        }
        private float mDuration;


        public override string GetDirectory(string _name = null) => FileIO.PathCombine("sounds", _name ?? name ?? string.Empty);
        /// <summary>
        /// The file name is the resource name plus the extension of soundFile, e.g. name "snd_hit"
        /// with soundFile ending ".wav" gives "snd_hit.wav". A blank soundFile gives the bare name.
        /// </summary>
        /// <summary>Points the sound at its file: the resource name with the given extension (e.g. ".wav").</summary>
        public void SetSoundPath(string _extension) => soundFile = (name ?? string.Empty) + _extension;

        /// <summary>
        /// Only the extension comes from soundFile, so with soundFile "snd_old.wav" the name
        /// "snd_hit" gives "snd_hit.wav"; Rename and PostDuplicate depend on that extension staying
        /// the same between the old and new names.
        /// </summary>
        public string GetSoundPath(string _name = null) => (_name ?? name ?? string.Empty) + (!string.IsNullOrWhiteSpace(soundFile) ? FileIO.GetExtension(soundFile) : string.Empty);

        protected override bool Rename(string _newName)
        {
            if(!IsActive || project?.isReadOnly == true) return true;

            string originalSoundName = name;
            if (base.Rename(_newName))
            {

                // Both names take the extension from the current soundFile, so only the base name
                // differs between the two paths.
                string f = GetSoundPath(originalSoundName);
                string t = GetSoundPath(_newName);

                if (!RenameResourceFile(_newName, f, t)) return false;

                // soundFile is rewritten only after the file move succeeds, so it names the moved
                // file.
                soundFile = GetSoundPath(_newName);
                return true;
            }
            return false;
        }

        public override List<string> GetAllFilePaths()
        {
            List<string> files = new List<string>()
            {
                path,
                FileIO.PathCombine(GetDirectory(), GetSoundPath())
            };
            return files;
        }

        /// <summary>
        /// Repairs the group link after loading: a missing group becomes the project's first audio
        /// group (LINQ First throws if the project has none), and a group from another project is
        /// replaced. Either case marks the sound dirty so it is saved again.
        /// </summary>
        public override void PostDeserialise(GMProject _project)
        {
            if (audioGroupId == null)
            {
                MessageIO.ShowInfo("AudioGroup missing for Sound - " + name + " - resetting to Default Audio Group");
                audioGroupId = _project.AudioGroups.First();
                SetDirty();
            }
            else if (audioGroupId.project != _project)
            {
                audioGroupId = _project.AudioGroups.FirstOrDefault();
                SetDirty();
            }
            // Registers this sound with whichever group it ends up linked to, before the base step
            // runs.
            audioGroupId.AddReference(this);
            base.PostDeserialise(_project);
        }

        /// <summary>
        /// The base import runs first; a group that is null or belongs to another project is then
        /// replaced with the project's first group, if it has one.
        /// </summary>
        public override void PostImport(GMProject _project)
        {
            base.PostImport(_project);
            if (audioGroupId?.project != _project)
            {
                audioGroupId = _project.AudioGroups.FirstOrDefault();
                audioGroupId?.AddReference(this);
                SetDirty();
            }
        }

    // Sometimes, GM will save a sounds and update the ID, but not change the name of the file.  This has two knock on
    // affects, first, if we have renamed the sounds since the last save, our file will not be found.  This isn't a perfect
    // solution but hopefully it will help.
    public override void PostDuplicate(ResourceBase _from)
        {
            // The old-name file is moved without first deleting any file under the new name.
            string root = FileIO.FolderName(ProjectInfo.GetProjectPath(project));
            string badPath = FileIO.PathCombine(root, GetDirectory(), GetSoundPath(_from.name));
            string goodPath = FileIO.PathCombine(root, GetDirectory(), GetSoundPath());
            if (FileIO.CheckFileExists(badPath))
            {
                FileIO.MoveFile(badPath, goodPath); 
            }
            // An empty soundFile stays empty; otherwise it is renamed to the new resource name and
            // keeps its extension.
            if (!string.IsNullOrEmpty(soundFile))
                soundFile = GetSoundPath();
        }

    }

    /// <summary>
    /// Configuration for a texture group; each setting is read and written through the config
    /// helpers, and the class carries its own JSON upgrade step.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class GMTextureGroup : GMBaseGroup
    {
        /// <summary>
        /// Defaults for a new group: scaled, "bz2" compression, "default" load type, empty
        /// directory, autocrop on, a border of 2 and no extra mips.
        /// </summary>
        private bool mIsScaled = true;

        private string mCompressFormat = "bz2";
        private string mLoadType = "default";
        private string mDirectory = "";
        private bool mAutocrop = true;
        private int mBorder = 2;
        
        /// <summary>
        /// The inspector keeps this at 0 or above; the setter itself does not check the value.
        /// </summary>
        private int mMipsToGenerate = 0;

        [System.Runtime.Serialization.DataMember]
        public bool isScaled
        {
            get { return this.GetConfigValue(mIsScaled); }
            set { this.SetConfigValueAndThrowChange(value, ref mIsScaled); }
        }

        [System.Runtime.Serialization.DataMember]
        public string compressFormat
        {
            get { return this.GetConfigValue(mCompressFormat); }
            set { this.SetConfigValueAndThrowChange(value, ref mCompressFormat); }
        }

        [System.Runtime.Serialization.DataMember]
        public string loadType
        {
            get { return this.GetConfigValue(mLoadType); }
            set { this.SetConfigValueAndThrowChange(value, ref mLoadType); }
        }

        [System.Runtime.Serialization.DataMember]
        public string directory
        {
            get { return this.GetConfigValue(mDirectory); }
            set { this.SetConfigValueAndThrowChange(value, ref mDirectory); }
        }


        [System.Runtime.Serialization.DataMember]
        public bool autocrop
        {
            get { return this.GetConfigValue(mAutocrop); }
            set { this.SetConfigValueAndThrowChange(value, ref mAutocrop); }
        }

        [System.Runtime.Serialization.DataMember]
        public int border
        {
            get { return this.GetConfigValue(mBorder); }
            set { this.SetConfigValueAndThrowChange(value, ref mBorder); }
        }

        [System.Runtime.Serialization.DataMember]
        [InspectableLowerBound(LowerBound = 0)]
        public int mipsToGenerate
        {
            get { return this.GetConfigValue(mMipsToGenerate); }
            set { this.SetConfigValueAndThrowChange(value, ref mMipsToGenerate); }
        }

        /// <summary>
        /// Another texture group this one points to, written to JSON as a resource link.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [Newtonsoft.Json.JsonConverter(typeof(ResourceLinkConverter))]
        public GMTextureGroup groupParent
        {
            get { return this.GetConfigValue(mGroupParent); }
            set { this.UpdateConfigResourceReference(value, ref mGroupParent); }
        }
        private GMTextureGroup mGroupParent = null;

        /// <summary>
        /// The path is only the name, with no folder or extension added.
        /// </summary>
        public override string GetPath(string _name = null) => _name ?? name;

        /// <summary>
        /// Every texture group shares one fixed folder whatever its name, unlike the per-name
        /// folders of the other resources.
        /// </summary>
        public override string GetDirectory(string _name = null) => "texturegroups";

        /// <summary>
        /// Static and writable, so any change is seen by every texture group.
        /// </summary>
        public static string DefaultGroupName = "Default";

        /// <summary>
        /// Parent is set to ProjectInfo.Loading, and version is set to 1.3 so new groups match what
        /// Upgrade produces.
        /// </summary>
        public GMTextureGroup()
        {
            parent = ProjectInfo.Loading;
            version = new SerialiseVersion(1, 3);
        }

        /// <summary>
        /// Upgrades the stored JSON text: groups loaded below 1.3 get a fixed set of bits ORed into
        /// "targets", which is written back as a decimal string. Every call then stamps version 1.3
        /// and the current resourceVersion and re-serialises with the default settings.
        /// </summary>
        public override string Upgrade(string _object)
        {
            Newtonsoft.Json.Linq.JObject oJson = Newtonsoft.Json.Linq.JObject.Parse(_object);
            if (loadedVersion < "1.3")
            {
                // The "targets" field is read as a 64-bit integer and cast to the flags enum so
                // that bits can be ORed in; bits that were already set stay set.
                eTargetPlatforms targets = (eTargetPlatforms)oJson["targets"].Value<Int64>();
                targets |= (eTargetPlatforms)(-461502627246625007);
                oJson["targets"] = ((long)targets).ToString();
            }
            version = new SerialiseVersion(1, 3);
            oJson["resourceVersion"] = resourceVersion;

            return Newtonsoft.Json.JsonConvert.SerializeObject(oJson, JSONSerialiseInfo.DefaultSettings);
        }
    }

    /// <summary>
    /// A timeline whose moments each carry an event with its own code file; it acts as a container
    /// so that those moments and events can be found and removed through it.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class GMTimeline : ResourceBase, IResourceContainer
    {
        /// <summary>
        /// The setter unsubscribes from the old list before replacing it and subscribes to the new
        /// one, so only the current list raises OnMomentListChanged.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ResourceList<GMMoment> momentList
        {
            get { return GetValue(mMomentList); }
            set
            {
                mMomentList?.StopWatchingForChange(OnMomentListChanged, Wildcard);
                SetValueAndAlwaysThrowChangeIn(value, ref mMomentList, this, "momentList", true);
                mMomentList?.StartWatchingForChange(OnMomentListChanged, Wildcard);
            }
        }
        private ResourceList<GMMoment> mMomentList = new ResourceList<GMMoment>();

        /// <summary>
        /// Any change in the moment list removes the timeline from the project watcher and adds it
        /// back; nothing happens while the timeline has no project.
        /// </summary>
        private void OnMomentListChanged(object _sender, string _property)
        {
            if(project != null)
            {
                project.Watcher.DeleteResource(this);
                project.Watcher.AddResource(this);
            }
        }

        /// <summary>
        /// After the timeline's own path comes one code file per moment, in list order, built from
        /// that moment's event.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            List<string> files = new List<string>
            {
                path
            };

            foreach (GMMoment moment in momentList)
            {
                files.Add(FileIO.PathCombine(moment.evnt.GetDirectory(), moment.evnt.GetCodePath()));
            }

            return files;
        }

        /// <summary>
        /// The base step runs first; each moment then gets this timeline as its parent before its
        /// own PostDeserialise, and RemoveBadReferences runs last.
        /// </summary>
        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
            foreach (GMMoment moment in momentList)
            {
                moment.parent = this;
                moment.PostDeserialise(_project);
            }
            RemoveBadReferences();
        }

        /// <summary>
        /// Makes the timeline the owner of its moment list, skipping this when no list is set.
        /// </summary>
        protected override void SetIChangeableOwners()
        {
            if (momentList != null)
                momentList.Owner = this;
        }

        public override string GetDirectory(string _name = null) => FileIO.PathCombine("timelines", _name ?? name ?? string.Empty);

        #region IResourceList
        /// <summary>
        /// Reports no children but does report sub-resources; GetResources supplies those as the
        /// moments and their events.
        /// </summary>
        public bool ContainsChildren() => false;
        public bool ContainsSubResources() => true;
        /// <summary>
        /// Builds a flat list with each moment followed by its event, then returns whatever _sort
        /// makes of it.
        /// </summary>
        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            List<ResourceBase> resources = new List<ResourceBase>();
            foreach (GMMoment moment in momentList)
            {
                resources.Add(moment);
                resources.Add(moment.evnt);
            }
            return _sort(resources);
        }
        /// <summary>
        /// Moments cannot be added through the container interface, so this always returns false.
        /// </summary>
        public bool AddResource(ResourceBase _res) => false;
        /// <summary>
        /// Matches by ==, removes the first match and returns at once, so the loop never carries on
        /// over the changed list; false means the resource is not one of the moments.
        /// </summary>
        public bool RemoveResource(ResourceBase _res)
        {
            foreach (GMMoment moment in momentList)
            {
                if (_res == moment)
                {
                    momentList.Remove(moment);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A match on the hosted file path returns not found at once. Otherwise the timeline's own
        /// name is checked first, then each moment and its event in list order, and the first name
        /// that matches wins.
        /// </summary>
        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath == GetHostedFilePath())
            {
                _res = null;
                return false;
            }

            if (_resourceName == name)
            {
                _res = this;
                return true;
            }

            foreach (GMMoment moment in momentList)
            {
                if (_resourceName == moment.name)
                {
                    _res = moment;
                    return true;
                }
                if (_resourceName == moment.evnt.name)
                {
                    _res = moment.evnt;
                    return true;
                }
            }

            _res = null;
            return false;
        }
        /// <summary>
        /// Deletes every moment before the base delete removes the timeline itself.
        /// </summary>
        public override void Delete()
        {
            if (momentList != null)
            {
                foreach (var moment in momentList)
                {
                    moment.Delete();
                }
            }
            base.Delete();
        }
        #endregion
    }
}
