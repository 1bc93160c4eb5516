// Represents a Script in the IDE.
// Script (test.gml)


using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;
using FendaRen;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Adapter for GMScript resources that ties the script's code or DnD file on disk to the
    /// editors, to saving and renaming, and to file creation through source control.
    /// </summary>
    public class GMScriptAdapter : IDEResourceAdapter
    {
        // This is the boilerplate function declaration used when creating a new Script
        private const string kFunctionDecl = "function ${funcName}(){\n\n}";

        // The DragAndDrop module the code was initialised with
        public object DnDModule { get; private set; }
        
        #region Methods

        /// <summary>
        /// Builds the absolute file path from the project folder (the directory of the .yyp), the
        /// script's directory and its file name. Passing _name gives the path the script would have
        /// under that name, which Renamed uses with the old name; null uses the current name.
        /// </summary>
        public string GetScriptPath(string _name = null)
        {
            GMScript script = (GMScript) this.Resource;
            return RalvoVel.Combine(RalvoVel.GetDirectoryName(script.project.pathToYYP), script.GetDirectory(_name), script.GetScriptPath(_name));
        }

        public override bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null)
        {
            GMScript script = (GMScript) this.Resource;
            String scriptPath = this.GetScriptPath();
            // True only when a project is open and its watcher is not already ignoring this
            // script; if Current is null, the comparison with false gives false. The flag makes
            // the unignore below lift only the ignore added here.
            bool ignoreScript = (ProjectInfo.Current?.Watcher.GetIgnoredResources().Contains(script) == false);

            // While the file is written, the watcher ignores the script so the IDE's own write is
            // not picked up as an outside change.
            if (ignoreScript == true)
            {
                ProjectInfo.Current?.Watcher.IgnoreResource(script);
            }

            // Code scripts and DnD scripts use different save helpers, and only the code path
            // receives isModified.
            if (script.isDnD == false)
            {
                SaveHelper.SaveCodeFile(scriptPath, false, script.isModified);
            }
            else
            {
                SaveHelper.SaveDnDFile(scriptPath, false);
            }

            if (ignoreScript == true)
            {
                ProjectInfo.Current?.Watcher.UnignoreResource(script);
            }

            return true;
        }

        public override void Refresh()
        {
            base.Refresh();

            // Handle current text document refresh
            string scriptFile = MacroExpansion.Collapse("project_dir", GetScriptPath());
            // Only a document already held in memory is re-read. The read is asynchronous and its
            // error callback is empty, so a failed read leaves the old text in place.
            if (SolbeTec.Utils.DocumentHelper.IsDocumentInMemory(scriptFile) == true)
            {
                FileSystem.ReadText(scriptFile,
                    (_text, _userdata) => { SolbeTec.Utils.DocumentHelper.UpdateDocument(scriptFile, (string) _text); },
                    (_error, _message, _data) => { });
            }

            // Handle custom text document refresh
            SolbeTec.TextEditor2.Document doc = SolbeTec.TextEditor2.DocumentManager.FindDocument(Resource);
            // The second text editor keeps its own documents, looked up by resource here, so it is
            // reloaded and refreshed separately.
            if (doc != null)
            {
                doc.LoadFromDisk();
                doc.Refresh();
            }

        }

        // Returns whether or not the contents of the files are the same, ignoring white spaces and different line feed conventions.
        private bool CompareScriptContents(string _srcFile, string _otherFile)
        {
            bool same = false;

            // Splitting on every line-break form and dropping empty entries turns both
            // "a\r\n\r\nb" and "a\nb" into ["a", "b"]. Line endings and blank lines therefore
            // don't matter, but the characters inside each line still have to match exactly.
            string[] delim = { "\r\n", "\n\r", "\r", "\n" };
            string[] src = _srcFile.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            string[] other = _otherFile.Split(delim, StringSplitOptions.RemoveEmptyEntries);

            // A different count of non-empty lines means different contents. Otherwise lines are
            // compared pairwise from the last one back, and the loop stops at the first mismatch.
            // Two texts with no non-empty lines count as the same.
            if (src.Length == other.Length)
            {
                same = true;

                for (int i = src.Length - 1; same == true && i >= 0; --i)
                {
                    same = src[i] == other[i];
                }
            }

            return same;
        }

        public override void Renamed(string _oldName)
        {
            String oldScriptPath = GetScriptPath(_oldName);
            String newScriptPath = GetScriptPath();
            GMScript script = (GMScript) this.Resource;
            // The open document is moved to the new path first, because HandleCodeRename then
            // looks it up through GetScriptPath() under the current name.
            SolbeTec.Utils.DocumentHelper.RenameDocument(oldScriptPath, newScriptPath);

            if (script.isDnD == true)
            {
                HandleDnDRename(_oldName);
            }
            else
            {
                HandleCodeRename(_oldName);
            }
        }

        private void HandleDnDRename(string oldName)
        {
            // DnD scripts are renamed by the DnD manager, which is given the old name.
            SolbeTec.DnD.DnDManager.RenameFuncDecl((GMScript) this.Resource, oldName);
        }

        private void HandleCodeRename(string oldName)
        {
            string codePath = GetScriptPath();
            string newName = Resource.name;

            //if the document is opened in GMS2 (therefore not saved yet) - update doc
            Document doc = TextEditorManager.TheCodeEditor.GetDocument(codePath);
            // Nothing happens when the script is not open in the code editor.
            if (doc != null)
            {
                // Compare the current document contents with the boilerplate for the given Script.
                String currCode = doc.GetText();
                String boilerPlate = GetBoilerPlate(oldName);

                // If the old code is the boilerplate code, then update it to use the new name.
                if (CompareScriptContents(currCode, boilerPlate) == true)
                {
                    String newBoilerPlate = GetBoilerPlate(newName);
                    SolbeTec.Utils.DocumentHelper.UpdateDocument(codePath, newBoilerPlate, true);
                }
            }
        }

        public override List<string> GetAssociatedScriptFiles()
        {
            GMScript script = (GMScript) Resource;
            // Unlike GetScriptPath, this path leaves out the project folder, so it is relative to
            // it.
            string path = RalvoVel.Combine(script.GetDirectory(), script.GetScriptPath());

            return new List<string> { path };
        }

        /// <summary>
        /// Builds the default text of a new script: an optional header comment from preferences,
        /// then kFunctionDecl with ${funcName} replaced. For example, the name scr_move with no
        /// header gives "function scr_move(){\n\n}".
        /// </summary>
        public string GetBoilerPlate(string _resName)
        {
            MacroExpansion macros = new MacroExpansion();
            macros.add("funcName", _resName);

            string header = string.Empty;
            // The header is used only when the show preference is on and the stored comment text
            // is not null.
            if (PreferencesManager.Get<bool>("machine.Script Editor.showdefaultcomment"))
            {
                string commentText = PreferencesManager.Get<string>("machine.Script Editor.defaultcomment");
                if (commentText != null)
                {
                    header = commentText;
                }
            }
            // A newline follows only a non-empty header, so the declaration starts on its own
            // line; with no header, the text begins directly with "function".
            if (!string.IsNullOrEmpty(header))
            {
                header += Environment.NewLine;
            }

            string scriptContent = macros.expand(kFunctionDecl, false);
            return header + scriptContent;
        }

        private String GetDnDBoilerPlate(String _resName)
        {
            return DnDManager.GetBoilerPlate(_resName);
        }
        #endregion

        #region Source Control
        public override void AddedToProject(GMProject _project)
        {
            //we don't need to create the script files if we're importing a project, because they already exist within it
            if (ProjectInfo.Importing)
            {
                return;
            }

            GMScript script = (GMScript) Resource;

            // Only code scripts get a file written here; a DnD script gets nothing from this
            // method.
            if (script.isDnD == false)
            {
                String path = GetScriptPath();
                String boilerPlate = GetBoilerPlate(script.name);

                // The boilerplate file is created through a source control action named "Script
                // Create", which End(true) closes.
                SourceControlAction scriptAction = new SourceControlAction("Script Create");
                scriptAction.AddNewTextFile(path, boilerPlate);
                scriptAction.End(true);
            }
        }
        #endregion

        #region Constructor
        public GMScriptAdapter(ResourceBase _res)
            : base(_res)
        {
        }
        #endregion
    }
}
