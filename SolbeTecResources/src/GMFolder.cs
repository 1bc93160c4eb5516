using SolbeTec.Inspector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Folders are tree nodes only: they own no directory on disk, their name need not be unique,
    /// and their location is saved as folderPath rather than as a parent link.
    /// </summary>
    [DataContract]
    public class GMFolder : ResourceBase, IResourceContainer
    {
        /// <summary>
        /// Saved sibling position; PostDeserialise copies it into sortOrder.
        /// </summary>
        [DataMember]
        internal int order { get; set; }

        public bool ContainsChildren() => true;

        //Irrelevant for container.
        public bool ContainsSubResources() => false;

        public override bool NameMustBeUnique()
        {
            return false;
        }

        public override bool ShouldSerializeparent() => false;

        /// <summary>
        /// Uses the stored folderPath when there is one and builds it only when it is still null;
        /// _name is ignored.
        /// </summary>
        public override string GetPath(string _name = null) => folderPath ?? MakeFolderPath();

        [DataMember]
        private string folderPath;

        public override bool HasOwnDirectory() => false;

        /// <summary>
        /// Validates the new name, then recomputes folderPath for it. mName is put back to the old
        /// value before returning, so only folderPath and the children reflect the new name until
        /// the undo step applies it.
        /// </summary>
        protected override bool Rename(string _newName)
        {
            string oldName = mName;

            //Only check if we have an existing name
            if (IsActive && mName != null)
            {
                // A validator that is missing or returns null counts as accepting the name; only
                // an explicit false rejects it.
                bool? validName = (SerialiseInfo.GetMetaData(GetType().Name) as ResourceMetaData)?.nameValidator?.Invoke(this, _newName, true);
                if (validName == false)
                {
                    return false;
                }
            }

            // While deserialising, mName is left alone, and MakeFolderPath returns the folderPath
            // read from the file.
            if (State != ResourceState.Deserialising)
            {
                mName = _newName;
            }

            //Generate the new folder path.
            folderPath = MakeFolderPath();

            if (IsActive)
            {
                // Children of a live folder must have their folderPath rebuilt and be marked
                // dirty, because their path embeds this folder's name.
                UpdateChildPaths();
                FileIO.RequestProjectSave();
            }

            //Restore old pre-change name. Rename_Undo will set it.
            mName = oldName;

            return true;
        }

        /// <summary>
        /// Walks the whole subtree depth-first. Every child is marked dirty, and only child folders
        /// get a rebuilt folderPath.
        /// </summary>
        private void UpdateChildPaths()
        {
            foreach (ResourceBase child in references)
            {
                child.isDirty = true;
                
                if (child is GMFolder folder)
                {
                    folder.folderPath = folder.MakeFolderPath();
                    folder.UpdateChildPaths();
                }
            }
        }

        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
            // The parent is rebuilt from folderPath, because the parent link itself is not
            // serialised.
            parent = FindMyParent();
            // The path is normalised after FindMyParent has used the raw value.
            folderPath = FileIO.ResourceReferencePath(folderPath);
            sortOrder = order;
        }

        /// <summary> Can only be called on Loading or Import to find the parent of the asset - will create part of the tree as required </summary>
        private ResourceBase FindMyParent()
        {
            ResourceBase mParent = project;
            if (folderPath == null)
            {
                return mParent;
            }

            string[] folders = folderPath.Split('/');
            string path = "";

            if (folders.Length > 2)
            {
                foreach (string folder in folders)
                {
                    path += folder;

                    // Only the last segment, which carries ".yy", makes path equal folderPath, so
                    // every earlier segment is treated as an ancestor.
                    if (path == folderPath)
                    {
                        return mParent;
                    }

                    if (mParent != null)
                    {
                        ResourceBase newParent = null;
                        if (mParent is IResourceContainer container)
                        {
                            container.GetResource(folder, path, false, out newParent);
                        }

                        if (newParent != null)
                        {
                            mParent = newParent;
                        }
                        else //We need to create a new GMFolder to replace this...
                        {
                            GMFolder gmFolder = new GMFolder();
                            gmFolder.SetName(folder);
                            
                            // If the project refuses the new folder because it is already stored,
                            // the parent falls back to the project folder whose folderPath matches
                            // the ancestor path built so far.
                            if (project.AddResourceToStorage(gmFolder, true))
                            {
                                if (mParent is IResourceContainer iResourceContainer)
                                {
                                    iResourceContainer.AddResource(gmFolder);
                                }
                                mParent = gmFolder;
                            }
                            else // If this folder already exsits then we lookup our new parent
                            {
                                mParent = project.Folders.Find(x => x.folderPath == FileIO.ResourceReferencePath(path + ".yy"));
                            }
                        }
                    }
                    else
                    {
                        MessageIO.ShowDebugInfo("GMFolder:FindMyParent has fallen through: " + path);
                    }

                    // The separator goes in after the comparison so that path rebuilds folderPath
                    // exactly.
                    path += "/";
                }
            }

            return mParent;
        }

        protected override void UpdateParent(ResourceBase _oldParent)
        {
            // This is decided before base.UpdateParent runs. Child paths are only rewritten for a
            // real move of a live folder outside project loading.
            bool updateChildPaths = (parent != _oldParent && 
                                     State == ResourceState.Active && 
                                     ProjectInfo.Loading == null);

            base.UpdateParent(_oldParent);
            folderPath = MakeFolderPath();

            if (updateChildPaths)
            {
                UpdateChildPaths();
                FileIO.RequestProjectSave();
            }
        }

        /// <summary>
        /// Builds "folders/&lt;ancestors&gt;/&lt;name&gt;.yy" by climbing parents up to the
        /// project. A folder B inside A gives "folders/A/B.yy", normalised by
        /// ResourceReferencePath. It also stores the result in folderPath. A folder with no parent
        /// gives an empty string.
        /// </summary>
        internal string MakeFolderPath()
        {
            //If it needs to be deserialised, return the folder path we explicitly read.
            if (State == ResourceState.Deserialising)
            {
                return folderPath;
            }

            //If we don't have a name, return the current folder path
            if (name == null)
            {
                return folderPath;
            }

            //If we are attached to the root, return empty string
            if (parent == null)
            {
                return string.Empty;
            }

            string joinedPath = name + ".yy";

            ResourceBase checkparent = parent;
            // Stops at the project or at a null parent, so the project's own name never enters the
            // path.
            while (checkparent != null && !(checkparent is GMProject))
            {
                joinedPath = checkparent.name + "/" + joinedPath;
                checkparent = checkparent.parent;
            }

            folderPath = FileIO.ResourceReferencePath(FileIO.PathCombine("folders", joinedPath));
            
            return folderPath;
        }

        #region IResourceContainer Functionality

        /*
         * GMFolders can act as resource containers.
         * They return false for ContainsSubResources, as that is used to determine nesting should be stored in
         * the file system as well.
         */

        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            // Recursive results list each container before its contents. Nested calls use no
            // sorting, and _sort is applied once to the whole flattened list.
            List<ResourceBase> results = new List<ResourceBase>(references);
            if (_recursive)
            {
                foreach (ResourceBase item in references)
                {
                    if (item is IResourceContainer)
                    {
                        results.AddRange((item as IResourceContainer)?.GetResources(ContainerSorting.None, _recursive));
                    }
                }
            }

            return _sort(results);
        }

        /// <summary>
        ///Assigns the specified resource to this group. It will automatically be removed from the old group if any.
        /// </summary>
        /// <param name="_res"></param>
        public bool AddResource(ResourceBase _res)
        {
            //Check for any cyclical reference.
            if (_res == this || _res.parent == this)
            {
                return false;
            }
            for (ResourceBase ancestor = parent; ancestor != null; ancestor = ancestor.parent)
            {
                if (ancestor == _res)
                {
                    return false;
                }
            }

            // During project load, the name checks are skipped so that saved trees always rebuild
            // as they were.
            if (ProjectInfo.Loading != null)
            {
                //Remove it from the old group.
                _res.parent?.RemoveReference(_res);
                
                //Add it to the new group.
                if (AddReference(_res))
                {
                    _res.parent = this;
                    return true;
                }

                return false;
            }

            bool doAddResource = true;

            // A folder's name only has to be unique within the target folder. Other resources that
            // require unique names are checked against the whole project by name and type.
            if (_res is GMFolder) // Folders: Unique path within folder for for moves
            {
                doAddResource = CoreValidation.CheckValidFolderName(this, _res.name);
            }
            else if (_res.NameMustBeUnique()) // We can't move if we have two resources with the same name.
            {
                ResourceBase resourceWithSameName = project?.FindResourceByName(_res.name, _res.GetType());
                doAddResource = resourceWithSameName == null;
            }

            if (doAddResource)
            {
                //Remove it from the old group.
                if (_res.parent != null)
                {
                    _res.parent.RemoveReference(_res);
                }

                //Add it to the new group.
                if (AddReference(_res))
                {
                    _res.parent = this;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unassigns the specified resource from this group. If you are removing the Resource to assign it to a new group instead call AddResource on the new group.
        /// </summary>
        /// <param name="_res"></param>
        public bool RemoveResource(ResourceBase _res)
        {
            if (RemoveReference(_res))
            {
                _res.parent = null;
                return true;
            }

            return false;
        }

        //Get a resource by name.
        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            // A query for this folder's own name matches the folder itself when the path is blank
            // or equals its hosted file path.
            if (_resourceName == name)
            {
                if (string.IsNullOrWhiteSpace(_resourcePath) || _resourcePath == GetHostedFilePath())
                {
                    _res = this;
                    return true;
                }
            }

            IEnumerable<ResourceBase> resources;
            if (string.IsNullOrWhiteSpace(_resourcePath))
            {
                resources = references.Where(c => c.name == _resourceName);
            }
            else
            {
                // When a path is given, it must be a prefix of the child's hosted file path, so
                // any descendant location qualifies.
                resources = references.Where(c => c.name == _resourceName && c.GetHostedFilePath().StartsWith(_resourcePath));
            }

            if (!resources.Any())
            {
                // Nested containers are searched only when no direct child matched, and the first
                // match found depth-first wins.
                if (_recursive)
                {
                    foreach (ResourceBase item in references)
                    {
                        if (item is IResourceContainer container && container.GetResource(_resourceName, _resourcePath, _recursive, out _res))
                        {
                            return true;
                        }
                    }
                }
                
                _res = null;
                return false;
            }
            else
            {
                _res = resources.First();
                return true;
            }
        }
        #endregion
    }
}
