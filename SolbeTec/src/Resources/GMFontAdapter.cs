/*
 * Adapts a font resource for the IDE: it keeps the font's style valid when its font name changes,
 * regenerates and writes the font's texture image when the project starts saving, and lets the
 * user pick a TTF to copy into the font's folder or choose a .txt or .csv source file, with a
 * confirmation for any other type. The adapter hooks OnProjectSaving into the project's
 * OnSaveBegin event when it is deserialised or added, and unhooks it on deletion. File writes are
 * wrapped in IgnoreResource/UnignoreResource calls on the project watcher. The texture's
 * last-write time is cached in one field, which regeneration sets to the current time.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using SolbeTec;
using SolbeTec.Core;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Utils;
using SolbeTec.Graphics;

using Core.CoreOS.FileAPI;


namespace SolbeTec.Resources
{
    public class GMFontAdapter : IDEResourceAdapter
    {
        #region Constructor

        /// <summary>
        /// Subscribes to property changes on the font; when fontName changes and the current
        /// styleName is not among the new font's styles, the style switches to the first one
        /// listed, e.g. a font offering "Regular" and "Bold" with style "Italic" ends up on
        /// "Regular". If the new font reports no styles, the old style name is kept.
        /// </summary>
        public GMFontAdapter(ResourceBase _res)
            : base(_res)
        {
            //When the font is changed, then update things accordingly
            (Resource as GMFont).StartWatchingForChange((object _sender, string _property) =>
            {
                var font = _sender as GMFont;
                // Change events whose sender is not a GMFont are ignored.
                if (font == null)
                {
                    return;
                }

                if (_property == "fontName")
                {
                    //Set the style name to the first available on when the font changes
                    IEnumerable<string> styles = FontManager.GetFontStyles(font.fontName);
                    if (!styles.Contains(font.styleName) && styles.Any())
                    {
                        font.styleName = styles.First();
                    }

                }

            }, null);
        }

        #endregion

        #region Member vars

        /// <summary>
        /// Cache state for the texture's last-write UTC time: MaxValue means not yet looked up,
        /// MinValue means the lookup failed, and anything else is a known time, either read from
        /// disk or set at the last regeneration.
        /// </summary>
        private DateTime m_fontTexTimestamp = DateTime.MaxValue;
        /// <summary>
        /// Callback shape for GetFontTextureTimestamp: a success flag plus the timestamp.
        /// </summary>
        public delegate void TimestampResult(bool _success, DateTime _utc);

        #endregion

        #region Methods

        /// <summary>
        /// Absolute texture path: the project file's folder, then the font's directory, then the
        /// font's own texture path, joined in that order.
        /// </summary>
        public string GetFontTexturePath()
        {
            GMFont r = Resource as GMFont;
            string project = r.project.pathToYYP;
            return RalvoVel.Combine(RalvoVel.GetDirectoryName(project), r.GetDirectory(), r.GetFontTexturePath());
        }
        /// <summary>
        /// Inserts ".old" before the extension: with an extension of ".png", "f.png" becomes
        /// "f.old.png". OnProjectSaving uses this name for the copy made before a texture is
        /// overwritten.
        /// </summary>
        public static string GetFontBackupFilename(string _path)
        {
            string ext = RalvoVel.GetExtension(_path);
            string path = _path.Remove(_path.Length - ext.Length) + ".old" + ext;
            return path;
        }
        /// <summary>
        /// Same scheme with ".gms1", e.g. "f.png" becomes "f.gms1.png"; Save checks for a file
        /// under this name.
        /// </summary>
        public static string GetGMS1FontBackupFilename(string _path)
        {
            string ext = RalvoVel.GetExtension(_path);
            string path = _path.Remove(_path.Length - ext.Length) + ".gms1" + ext;
            return path;
        }
        public DateTime LastFontTexRegenTime
        {
            get => m_fontTexTimestamp;
        }
        /// <summary>
        /// Answers from the cache once a lookup has produced a value, reporting failure if the
        /// cached value is MinValue. Otherwise it asks the file system for the texture's info;
        /// success caches LastWriteTimeUtc and failure caches MinValue, so later calls reuse that
        /// outcome. The callback may be null.
        /// </summary>
        public void GetFontTextureTimestamp(TimestampResult _cb)
        {
            if (m_fontTexTimestamp != DateTime.MaxValue)
            {
                _cb?.Invoke(m_fontTexTimestamp != DateTime.MinValue, m_fontTexTimestamp);
                return;
            }

            FileSystem.GetFileInfo(GetFontTexturePath(),
                (object _result, object _data) => {

                    var info = (FileInfo)_result;
                    m_fontTexTimestamp = info.LastWriteTimeUtc;

                    _cb?.Invoke(true, m_fontTexTimestamp);

                }, (FileError _error, string _a1, object _a2) => {
                    m_fontTexTimestamp = DateTime.MinValue;
                    _cb?.Invoke(false, m_fontTexTimestamp);
                });
        }
        /// <summary>
        /// Runs at the start of a project save. A texture is produced only when the font is dirty,
        /// can generate a bitmap and its folder exists, and then only if regeneration was requested
        /// or no texture file is on disk yet.
        /// </summary>
        void OnProjectSaving()
        {
            GMFont font = Resource as GMFont;
            if (font.isDirty && font.canGenerateBitmap)
            {
                string path = MacroExpansion.Expand(RalvoVel.Combine(RalvoVel.GetDirectoryName(font.project.pathToYYP), font.GetDirectory()));
                if (FileIO.CheckFolderExists(path))
                {
                    string fontFilename = GetFontTexturePath();
                    bool fileExists = FileSystem.FileExists(fontFilename).wait() == FileError.NoError;
                    if (font.regenerateBitmap || !fileExists)
                    {
                        // The watcher ignores the font while its files are copied and written, and
                        // stops ignoring it at the end of this branch.
                        var projectWatcher = ProjectManager.Current?.Watcher;
                        projectWatcher?.IgnoreResource(font);
                        // Before overwriting, the existing texture and the .yy file of the same
                        // name (found by replacing ".png") are copied to their ".old" names,
                        // waiting for each copy to finish.
                        if(fileExists)
                        {
                            string newFilename = GetFontBackupFilename(fontFilename);
                            FileSystem.CopyFile(fontFilename, newFilename).wait();
                            FileSystem.CopyFile(fontFilename.Replace(".png", ".yy"), newFilename.Replace(".png", ".yy")).wait();
                        }
                        TextureRef texture = null;
                        // The texture is generated only on the main thread; on any other thread
                        // texture stays null, nothing is written and the cached timestamp is left
                        // as it was.
                        if (IDE.IsMainThread)
                        {
                            texture = TextureHelper.GenerateFontTexture(font);
                        }
                        if (texture != null)
                        {
                            SaveTexture(fontFilename, texture);

                            //Set me to now
                            m_fontTexTimestamp = DateTime.UtcNow;

                            // The console message depends on whether a previous texture was
                            // replaced or none existed.
                            if (fileExists)
                            {
                                StudioConsole.WriteLine(eOutputStream.Output, Language.GetString("Save_RegeneratedFont", font.name));
                            }
                            else
                            {
                                StudioConsole.WriteLine(eOutputStream.Output, Language.GetString("Save_RegeneratedFont_NoneExisted", font.name));
                            }
                        }

                        // The regenerate request is cleared whether or not a texture was written.
                        font.regenerateBitmap = false;
                        projectWatcher?.UnignoreResource(font);
                    }
                }
            }
        }

        /// <summary>
        /// Lets the user pick a .ttf, .tte or .otf file and copies it into the font's folder
        /// through a source control action. Picking the file already named by TTFName (after macro
        /// expansion) just reports it back without copying. The callback gets the chosen source
        /// path, not the copied one, and gets null if the dialog reports an error.
        /// </summary>
        public void BrowseIncludeTTF(Action<string> _resultCB)
        {
            GMFont font = Resource as GMFont;

            var infoformat = Language.GetString("FileFilters_Info");
            var ofd = FileSystem.OpenFileDialog();
            ofd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_AllSupported"), "*.ttf;*.tte;*.otf"));
            ofd.Filters.Add(new Tuple<string, string>(string.Format(infoformat, "TrueType"), "*.ttf"));
            ofd.Filters.Add(new Tuple<string, string>(string.Format(infoformat, "TrueType EUCD"), "*.tte"));
            ofd.Filters.Add(new Tuple<string, string>(string.Format(infoformat, "OpenType"), "*.otf"));
            ofd.MultiSelect = false;
            ofd.Title = Language.GetString("fonteditor_selectttf");

            ofd.ShowDialog((object _result, object _data) =>
            {
                string filename = _result as string;

                if (MacroExpansion.Expand(font.TTFName) == filename)
                {
                    _resultCB.Invoke(filename);
                    return;
                }

                // The old TTF, if it exists on disk, is deleted within the same action before the
                // new copy is queued; TTFName is set to the destination path only when the action
                // completes.
                SourceControlAction action = new SourceControlAction("Font editor include TTF", null);
                ProjectInfo.Current?.Watcher?.IgnoreResource(font);
                //Remove old file if it exists, this must finish, so wait for it.
                if (!string.IsNullOrEmpty(font.TTFName))
                {
                    FileSystem.FileExists(font.TTFName, (object _r, object _d) =>
                    {
                        FileError fe = (FileError)_r;
                        if (fe == FileError.NoError)
                        {
                            action.DeleteFile(font.TTFName);
                        }
                    }, null).wait();
                }
                // The destination keeps the picked file's name, placed in the font's directory
                // under the project file's folder.
                string destFile = RalvoVel.Combine(RalvoVel.GetDirectoryName(font.project.pathToYYP), font.GetDirectory(), RalvoVel.GetFileName(filename));
                action.CopyFile(filename, destFile);
                
                action.OnCompleted.DoOnce((string a, object b) => { 
                    font.TTFName = destFile;
                });
                
                action.End(true);
               
                ProjectInfo.Current?.Watcher?.UnignoreResource(font);

                _resultCB.Invoke(filename);
            },
            (FileError a, string b, object c) => {
                _resultCB.Invoke(null);
            }
            );
        }
        /// <summary>
        /// Shared by all adapters, so a new BrowseFromFile call first destroys any warning dialog
        /// left open from an earlier one.
        /// </summary>
        static ConfirmDialog m_confirmDialog;
        /// <summary>
        /// Lets the user pick any file; .txt and .csv (in any letter case) go straight to the
        /// callback, while any other extension first needs OK on a warning dialog. The field is
        /// cleared when that dialog is destroyed, and destroying the owner also destroys the
        /// dialog.
        /// </summary>
        public static void BrowseFromFile(GUIBase _owner, Action<string> _selectedFile)
        {
            m_confirmDialog?.Destroy();

            var ofd = FileSystem.OpenFileDialog();
            ofd.MultiSelect = false;
            ofd.InitialDirectory = null;
            ofd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "TXT,CSV"), "*.txt;*.csv;*.*"));
            ofd.ShowDialog((object a, object b) => {
                string filename = (string)a;
                string ext = RalvoVel.GetExtension(filename).ToLower();
                if (ext != ".txt" && ext != ".csv")
                {
                    m_confirmDialog = ConfirmDialog.ShowDialog("OKCancelDialog", (ConfirmDialog.eResult _result) =>
                    {
                        if (_result == ConfirmDialog.eResult.OK)
                        {
                            _selectedFile.Invoke(filename);
                        }
                    }, "fonteditor_fromfile_dialog", "IDE_Warning");

                    if (m_confirmDialog != null)
                    {
                        m_confirmDialog.OnDestroyed.DoEveryTime((GUIBase _g) =>
                        {
                            m_confirmDialog = null;
                        });
                        if (_owner != null)
                        {
                            _owner.OnDestroyed.DoEveryTime((GUIBase _g) =>
                            {
                                m_confirmDialog?.Destroy();
                            });
                        }
                    }
                }
                else
                {
                    _selectedFile.Invoke(filename);
                }   
            
            }, null);
        }

        /// <summary>
        /// While the watcher ignores the font, this drops the included TTF when includeTTF is off:
        /// the file named by TTFName is deleted and the name cleared. The base save runs after the
        /// watcher stops ignoring the font.
        /// </summary>
        public override bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null)
        {
            GMFont font = Resource as GMFont;
            string textureName = GetFontTexturePath();

            var projectWatcher = ProjectManager.Current?.Watcher;
            projectWatcher?.IgnoreResource(font);//If we are saving then tell the file watcher to ignore this yy file

            string filename = GetGMS1FontBackupFilename(textureName);
            if (FileSystem.FileExists(filename).wait() == FileError.NoError)
            {
                FileSystem.FileExists(filename.Replace(".png", ".yy")).wait();
            }

            if(!font.includeTTF && !string.IsNullOrWhiteSpace(font.TTFName))
            {
                FileIO.DeleteFile(font.TTFName);
                font.TTFName = null;
            }

            projectWatcher?.UnignoreResource(font);

            return base.Save();
        }

        /// <summary>
        /// Copies the texture's pixels into a TelvoTia of the same size and writes its binary form
        /// to the path; if no pixel array comes back, no file is written.
        /// </summary>
        void SaveTexture(string _fullPath, TextureRef _texture)
        {
            uint[] pixels = _texture.GetActualTexture().GetPixelsToArray();
            if (pixels != null)
            {
                TelvoTia image = new TelvoTia(_texture.width, _texture.height, pixels);
                byte[] file = image.GetBinaryFile();

                FileIO.WriteDataFile(_fullPath, file);
            }
        }
        /// <summary>
        /// Unhooks the save handler from the project, so a deleted font no longer regenerates its
        /// texture when the project saves.
        /// </summary>
        public override void Deleted()
        {
            GMProject project = Resource?.project;
            if (project != null)
            {
                project.OnSaveBegin -= OnProjectSaving;
            }
            base.Deleted();
        }
        /// <summary>
        /// Both loading and adding hook OnProjectSaving into the project's OnSaveBegin, pairing
        /// with the removal in Deleted.
        /// </summary>
        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
            _project.OnSaveBegin += OnProjectSaving;
        }
        public override void AddedToProject(GMProject _project)
        {
            base.AddedToProject(_project);
            _project.OnSaveBegin += OnProjectSaving;
        }

        #endregion
    }
}
