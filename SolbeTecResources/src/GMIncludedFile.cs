/*
 * Records an included file by its folder (filePath) and name, together with a copy mask and a
 * checksum. It has no .yy path or directory of its own, renames without touching any files, and
 * leaves its parent out of serialisation. Each new instance takes the project being loaded as its
 * parent.
 */
using SolbeTec.Inspector;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMIncludedFile : ResourceBase
	{
        private long mCopyToMask = -1;
        private string mFilePath = "";
        private string mChecksum = "";


        [DataMember]
        [InspectableIgnore]
        public long CopyToMask
        {
            get => GetConfigValue(mCopyToMask);
            set => SetConfigValueAndThrowChange(value, ref mCopyToMask);
        }

        [DataMember]
        [InspectableReadOnly]
        public string filePath
        {
            get => GetValue(mFilePath);
            // The value is normalised by ResourceReferencePath before it is stored, so the getter
            // returns the normalised form.
            set => SetValueAndThrowChange(FileIO.ResourceReferencePath(value), ref mFilePath);
        }

        /// <summary>The file's path relative to the project: its folder joined with its name.</summary>
        public string fullFilePath => FileIO.PathCombine(filePath, name);

        [InspectableReadOnly]
        public string checksum
        {
            get => GetValue(mChecksum);
            set => SetValueAndThrowChange(value, ref mChecksum);
        }

        /// <summary>
        /// Renaming does nothing else and always succeeds.
        /// </summary>
        protected override bool Rename(string _newName) { return true; }

        public override string GetPath(string _name = null) { return string.Empty; }

        public override bool HasOwnDirectory() { return false; }

        public override bool ShouldSerializeparent() => false;
        /// <summary>
        /// Outside a project load, ProjectInfo.Loading is null, so the parent is null.
        /// </summary>
        public GMIncludedFile() { parent = ProjectInfo.Loading; }
    }
}
