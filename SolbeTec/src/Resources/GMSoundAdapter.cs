// Represents a Sound in the IDE.
// Sound (i.e. mp3, ogg, wav)

using System;
using SolbeTec.Core.Utils;
using SolbeTec.Sound;
using SolbeTec.FileAPI;
using SolbeTec.Utils;
using SolbeTec.Plugins;
using IOpenFileDialog = Core.CoreOS.FileAPI.IOpenFileDialog;
using FileError = Core.CoreOS.FileAPI.FileError;

namespace SolbeTec.Resources
{
    public class GMSoundAdapter : IDEResourceAdapter
    {
        #region Vars
        private String m_oldName;
        #endregion

        #region Methods
        // Sets the sound path, based on the extension.
        public String SetSoundPath(String _extension)
        {
            GMSound sound = (GMSound) this.Resource;
            sound.soundFile = RalvoVel.ChangeExtension(RalvoVel.GetFileName(Resource.GetPath()), _extension).TrimEnd('.');
            return GetSoundPath();
        }

        // Returns the path and name of the sound on disk.
        public String GetSoundPath(string _soundExt)
        {
            GMSound sound = (GMSound) this.Resource;
            // The extension is used as given, with its leading dot, for example "boom" plus ".ogg"
            // gives "boom.ogg". A blank extension leaves just the name.
            string newSoundname = (sound.name ?? string.Empty) + (!string.IsNullOrWhiteSpace(_soundExt) ? _soundExt : string.Empty);
            return RalvoVel.Combine(RalvoVel.GetDirectoryName(sound.project.pathToYYP), sound.GetDirectory(), newSoundname);
        }

        public String GetSoundPath()
        {
            GMSound sound = (GMSound) this.Resource;
            return RalvoVel.Combine(RalvoVel.GetDirectoryName(sound.project.pathToYYP), sound.GetDirectory(), sound.GetSoundPath());
        }
        #endregion

        #region Overrides
        public override void Renamed(string _oldName)
        {
            // The old name is kept so PostRenameCleanup can find the previous folder. That cleanup
            // clears the name afterwards, so it runs only once per rename.
            m_oldName = _oldName;

            base.Renamed(_oldName);
        }

        // Called after rename folder operations complete to purge the audio system (or sounds will get orphaned in memory)
        public void PostRenameCleanup()
        {
            // Defensive programming
            if (string.IsNullOrEmpty(m_oldName) == true)
            {
                return;
            }

            GMSound sound = (GMSound) this.Resource;
            GMProject project = this.Resource.project;

            // The sound name doesn't exist in the project, i.e. it was renamed, not the sound was deleted...
            if (project != null && project.FindResourceByName(m_oldName) == null)
            {
                // Purge the audio system for the sound no matter that the sound might not of actually been renamed
                string oldPath = MacroExpansion.Expand(RalvoVel.Combine(RalvoVel.GetDirectoryName(sound.project.pathToYYP), sound.GetDirectory(m_oldName)));
                if (FileIO.CheckFolderExists(oldPath) == true)
                {
                    FileIO.DeleteFolder(oldPath);
                }
                // Purging happens even when the folder was missing, so stale cache entries are
                // dropped either way.
                AudioCache.Purge(RalvoVel.Combine(oldPath, m_oldName));
            }

            m_oldName = null;
        }

        public override float getAssetDuration()
        {
            GMSound sound = (GMSound) this.Resource;
            if (sound == null)
            {
                return (0.0f);
            }
            else
            {
                return (sound.duration);
            }
        }
        #endregion

        public void BrowseForSoundFile(Action _onCopyBegin)
        {
            GMSound Sound = (GMSound) Resource;

            //It's probably safest to stop the sound if this ever gets called via command
            Command.execute("stop_sound", Sound);

            // The adapter is captured here, so paths inside the callbacks are resolved when the
            // callbacks run, not when the dialog opens.
            GMSoundAdapter adapter = Sound.adapter<GMSoundAdapter>();

            //MP3, OGG, WAV, WMA - In being able to open these files it does not mean they are supported file formats
            string infoS = Language.GetString("FileFilters_Info");
            IOpenFileDialog filePicker = FileSystem.OpenFileDialog();
            filePicker.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_AudioFiles"), "*.mp3;*.ogg;*.wav;*.wma"));
            filePicker.Filters.Add(new Tuple<string, string>(string.Format(infoS, "MP3"), "*.mp3"));
            filePicker.Filters.Add(new Tuple<string, string>(string.Format(infoS, "OGG"), "*.ogg"));
            filePicker.Filters.Add(new Tuple<string, string>(string.Format(infoS, "WAV"), "*.wav"));
            filePicker.Filters.Add(new Tuple<string, string>(string.Format(infoS, "WMA"), "*.wma"));

            filePicker.MultiSelect = false;
            filePicker.InitialDirectory = IDE.DefaultFileImportPath;
            filePicker.ShowDialog((_path, _userData) =>
            {
                string filepath = _path as string;

                // Ignore the changes
                ProjectInfo.Current.Watcher.IgnoreResource(Sound);

                //ensure that the old asset is purged from the cache before re-loading
                AudioCache.Purge(adapter.GetSoundPath());

                //see if our sound still exists on disk
                FileSystem.FileExists(adapter.GetSoundPath(), (_status, _userData2) =>
                {
                    //if the sound still exists on disk, then we need to delete it first, to keep our project clean
                    if ((FileError) _status == FileError.OK)
                    {
                        SourceControlAction deleteSound = new SourceControlAction("SoundEditor:OpenFile:DeleteOld");
                        deleteSound.DeleteFile(adapter.GetSoundPath());

                        //only copy the new file in once we've completed the delete
                        deleteSound.OnCompleted.DoEveryTime((d_desc, d_ud) =>
                        {
                            _onCopyBegin.Invoke();
                            CopySoundFile(filepath);
                        });
                        deleteSound.End(false);

                        return;
                    }

                    //if our sound has been deleted already, we don't need to worry about cleaning it up
                    _onCopyBegin.Invoke();
                    CopySoundFile(filepath);

                }, null);
            }, null);
        }

        private void CopySoundFile(string _filepath)
        {
            GMSound Sound = (GMSound) Resource;

            string soundFileExt = RalvoVel.GetExtension(_filepath);
            // The destination keeps the extension of the picked file, so the stored path can
            // change type, for example from wav to ogg.
            string soundFilePath = Sound.adapter<GMSoundAdapter>().GetSoundPath(soundFileExt);
            GMProject project = Sound.project;

            SourceControlAction copyAction = new SourceControlAction("SoundEditor:OpenFile:CopyNew");
            copyAction.CopyFile(_filepath, soundFilePath);
            copyAction.OnCompleted.DoEveryTime((c_desc, c_ud) =>
            {
                project.Watcher.UnignoreResource(Sound);

                // The sound path is updated only after the copy succeeds, so the resource never
                // points at a file that is not there yet.
                Sound.adapter<GMSoundAdapter>().SetSoundPath(soundFileExt);
                AudioCache.Purge(soundFilePath);

                Command.execute("sound_file_updated", Sound);
            });
            copyAction.End(false);
        }

        #region Constructor
        public GMSoundAdapter(ResourceBase _res)
            : base(_res)
        {
        }
        #endregion
    }
}
