// Represents a Shader resource in the IDE

using System;

using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.TextEditor;
using SolbeTec.Utils;

using FendaRen;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Adapter for GMShader resources, each of which owns a vertex source file and a fragment
    /// source file.
    /// </summary>
    public class GMShaderAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// Absolute fragment file path under the project folder. _name gives the path for that
        /// name, and null gives the current one.
        /// </summary>
        public string GetFragmentPath(string _name = null)
        {
            GMShader shader = (GMShader) this.Resource;
            return RalvoVel.Combine(RalvoVel.GetDirectoryName(shader.project.pathToYYP), shader.GetDirectory(_name), shader.GetFragmentShader(_name));
        }

        /// <summary>
        /// Absolute vertex file path, built the same way as GetFragmentPath.
        /// </summary>
        public string GetVertexPath(string _name = null)
        {
            GMShader shader = (GMShader) this.Resource;
            return RalvoVel.Combine(RalvoVel.GetDirectoryName(shader.project.pathToYYP), shader.GetDirectory(_name), shader.GetVertexShader(_name));
        }

        public override void Refresh()
        {
            base.Refresh();

            // Handle current text document refresh
            string vertexFile = MacroExpansion.Collapse("project_dir", GetFragmentPath());
            // The first pair of blocks handles the file from GetFragmentPath. It is re-read only
            // if it is in memory, and the read is not waited on.
            if(DocumentHelper.IsDocumentInMemory(vertexFile) == true)
            {
                FileSystem.ReadText(vertexFile,
                    (_text, _userdata) => { SolbeTec.Utils.DocumentHelper.UpdateDocument(vertexFile, (string) _text); },
                    (_error, _message, _data) => { });
            }

            // Handle custom text document refresh
            SolbeTec.TextEditor2.Document doc = SolbeTec.TextEditor2.DocumentManager.FindDocument(vertexFile);
            if (doc != null)
            {
                doc.LoadFromDisk();
                doc.Refresh();
            }

            // Handle current text document refresh
            string fragmentFile = MacroExpansion.Collapse("project_dir", GetVertexPath());
            // The second pair handles the file from GetVertexPath. Here wait() blocks until the
            // read and its callback finish before the second editor's document is reloaded.
            if(DocumentHelper.IsDocumentInMemory(fragmentFile) == true)
            {
                FileSystem.ReadText(fragmentFile,
                    (_text, _userdata) => { SolbeTec.Utils.DocumentHelper.UpdateDocument(fragmentFile, (string) _text); },
                    (_error, _message, _data) => { }).wait();
            }

            // Handle custom text document refresh
            doc = SolbeTec.TextEditor2.DocumentManager.FindDocument(fragmentFile);
            if (doc != null)
            {
                doc.LoadFromDisk();
                doc.Refresh();
            }
        }

        /// <summary>
        /// Adds a shader-type submenu to _menu with one checkbox per type, checks the current type,
        /// and returns the new submenu entry.
        /// </summary>
        public SolbeTec.GUI.Gadgets.MenuEntry AddShaderTypeMenu (ContextMenu _menu, Action<eShaderType> _setCallback)
		{
            GMShader self = (GMShader) this.Resource;

			string curType = Enum.GetName (typeof(eShaderType), self.type);
            ContextMenu typeMenu = new ContextMenu();
            // changedCallback starts as null and is set to _setCallback after the loop. The
            // lambdas capture the variable rather than its value, so later clicks still call
            // _setCallback.
            Action<eShaderType> changedCallback = null;
			foreach (eShaderType shType in Enum.GetValues (typeof(eShaderType)))
			{
				// None is never offered, and PSSL is offered only when the user's license includes
				// the "ps4" product.
				if (shType == eShaderType.None)
					continue;
				if (shType == eShaderType.PSSL && !IDE.UserManager.A().License.hasProduct (new string[] { "ps4" }))
					continue;

				string typeName = Enum.GetName (typeof(eShaderType), shType);
                
                typeMenu.AddLocalisedCheckBoxEntry("ShaderType_" + typeName, curType == typeName, (_value) =>
                {
					// Only checking a box has an effect: it sets the shader's type and reports the
					// new type. Unchecking does nothing.
					if (_value)
                    {
                        self.type = shType;
                        if (changedCallback != null)
                        {
                            changedCallback.Invoke(shType);
                        }
                    }
                });
            }
            changedCallback = _setCallback;
            return _menu.AddLocalisedSubMenuEntry("Shader_ChangeShaderType", typeMenu);
		}

        public override bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null)
        {
            GMShader shader = (GMShader) this.Resource;
            // True only when a project is open and the watcher is not already ignoring this
            // shader, so the unignore below undoes only this method's own ignore.
            bool ignoreShader = (ProjectInfo.Current?.Watcher.GetIgnoredResources().Contains(Resource) == false);

            if (ignoreShader == true)
            {
                ProjectInfo.Current?.Watcher.IgnoreResource(Resource);
            }

            // Both source files are written, and both receive the same isModified flag.
            SaveHelper.SaveCodeFile(GetFragmentPath(), false, shader.isModified);
            SaveHelper.SaveCodeFile(GetVertexPath(), false, shader.isModified);

            if (ignoreShader == true)
            {
                ProjectInfo.Current?.Watcher.UnignoreResource(Resource);
            }

            return true;
        }

        public override void Renamed(string _oldName)
        {
            // Each open document is moved from its old-name path to its new-name path, vertex
            // first. newVertexPath is then reused to hold the new fragment path.
            String oldVertexPath = GetVertexPath(_oldName);
            String newVertexPath = GetVertexPath();
            SolbeTec.Utils.DocumentHelper.RenameDocument(oldVertexPath, newVertexPath);

            String oldFragmentPath = GetFragmentPath(_oldName);
            newVertexPath = GetFragmentPath();
            SolbeTec.Utils.DocumentHelper.RenameDocument(oldFragmentPath, newVertexPath);
        }

        public override void AddedToProject(GMProject _project)
        {
            //we don't need to create the shader if we're importing a project, because all the files are already in the project
            if (ProjectInfo.Importing)
            {
                return;
            }

            //create a basic skeleton file with a comment explaining what it is
            string VShader = ""; 
            string FShader = "";
            // The template reads are waited on so that VShader and FShader are filled before the
            // files are created. If a template can't be read, the file gets a one-line error
            // comment instead.
            FileSystem.ReadText("defaults/vshader.txt",
                (_result, _userData) => { VShader = _result as string; },
                (_result, _message, _userData) => { VShader = "// Error: Can't find default vertex shader"; }
            ).wait();
            FileSystem.ReadText("defaults/fshader.txt",
                (_result, _userData) => { FShader = _result as string; },
                (_result, _message, _userData) => { FShader = "// Error: Can't find default fragment shader"; }
            ).wait();

            string vertexShaderPath = GetVertexPath();
            string fragmentShaderPath = GetFragmentPath();

            // Both new files are added in one "Shader Create" source control action.
            SourceControlAction action = new SourceControlAction("Shader Create");
            action.AddNewTextFile(vertexShaderPath, VShader);
            action.AddNewTextFile(fragmentShaderPath, FShader);
            action.End(true);
        }
        #region Constructor
        public GMShaderAdapter(ResourceBase _res)
            : base(_res)
        {
        }
        #endregion
    }
}
