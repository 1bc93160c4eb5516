using System;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.Unified;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Adapter that gives a sound resource its rename cleanup, file replacement and duration
    /// reporting.
    /// </summary>
    public class GMSoundAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// Holds the pre-rename name until PostRenameCleanup runs; null means no cleanup is
        /// pending.
        /// </summary>
        private string m_oldName = null;

        public GMSoundAdapter(ResourceBase _res) : base(_res)
        {
        }

        public override void Renamed(string _oldName)
        {
            m_oldName = _oldName;
            base.Renamed(_oldName);
        }

        public void PostRenameCleanup()
        {
            if (!String.IsNullOrEmpty(m_oldName))
            {
                // ensure that we're not just editing the name to change capitalisation (or unintentionally create a new sound!)
                GMSound res = Resource as GMSound;
                GMProject project = Resource.project;
                // If a resource still answers to the old name, the rename was only a change of
                // case or another sound owns it, so its folder and cache must stay.
                if (project != null && project.FindResourceByName(m_oldName, null) == null) {
                    
                    // only cleanup if there is no other sound using the old name

                    // cleanse the audio folder and tell audio_engine (see DEV-3243)
                    string oldDir = MacroExpansion.Expand(RalvoVel.Combine(
                        RalvoVel.GetDirectoryName(res.project.pathToYYP),
                        res.GetDirectory(m_oldName)));
                    // The old folder may already be gone, so deletion is skipped rather than
                    // attempted on a missing path.
                    if (FileIO.CheckFolderExists(oldDir))
                    {
                        FileIO.DeleteFolder(oldDir);
                    }

                    Command.execute("audio_cache_purge", m_oldName);
                }
                // Cleared even when no cleanup ran, so a second call does nothing until the next
                // rename.
                m_oldName = null;
            }
        }

        /// <summary>
        /// Returns 0 when the resource is not a sound.
        /// </summary>
        public override float getAssetDuration()
        {
            GMSound sound = Resource as GMSound;

            if (sound == null)
                return 0;

            return sound.duration;
        }

        public void BrowseForSoundFile(Action _onCopyBegin)
        {
            GMSound Sound = Resource as GMSound;

            Command.execute("stop_sound", Sound); // stop audio playing preemptively! (DEV-1007)

            string strInfo = Language.GetString("FileFilters_Info");
            
            var fileDialog = FileSystem.OpenFileDialog();
            fileDialog.Filters.Add(new Tuple<String, String>(Language.GetString("FileFilters_AudioFiles"), "*.mp3;*.ogg;*.wav;*.wma"));
            fileDialog.Filters.Add(new Tuple<String, String>(String.Format(strInfo, "MP3"), "*.mp3"));
            fileDialog.Filters.Add(new Tuple<String, String>(String.Format(strInfo, "OGG"), "*.ogg"));
            fileDialog.Filters.Add(new Tuple<String, String>(String.Format(strInfo, "WAV"), "*.wav"));
            fileDialog.Filters.Add(new Tuple<String, String>(String.Format(strInfo, "WMA"), "*.wma"));
            fileDialog.MultiSelect = false;
            fileDialog.InitialDirectory = IDE.DefaultFileImportPath;

            // Runs after the user picks a file; the file is copied in only through source control
            // actions.
            fileDialog.ShowDialog((a, b) =>
            {
                string filepath = a as string;

                // Make sure that we can't trigger watcher updates.
                ProjectInfo.Current.Watcher.IgnoreResource(Sound);

                // Replacing pre-existing sound file
                FileSystem.FileExists(Sound.GetFullSoundPath(), ((_status, _userData) =>
                {
                    // An existing sound file is first deleted through source control, and the copy
                    // starts only once that delete completes.
                    if ((FileError)_status == FileError.eFileError_NoError)
                    {
                        SourceControlAction deleteAction = new SourceControlAction("SoundEditor:OpenFile:DeleteOld");
                        deleteAction.DeleteFile(Sound.GetFullSoundPath());
                        // This handler fires on every completion of the delete action, and each
                        // time it copies again.
                        deleteAction.OnCompleted.DoEveryTime((d_desc, d_ud) =>
                        {
                    // call cbe to stop any playback of the sound and unlock the file!
                    _onCopyBegin();
                            CopySoundFile(filepath);
                        });
                        deleteAction.End(false);
                    }
                    else
                    {
                // Happily copy it over the top
                _onCopyBegin();
                        CopySoundFile(filepath);
                    }
                }));
            });
        }

        /// <summary>
        /// Copies the chosen file next to the resource, keeping its extension, e.g. a picked ".ogg"
        /// gives an ".ogg" destination path.
        /// </summary>
        private void CopySoundFile(string _filepath)
        {
            GMSound Sound = Resource as GMSound;

            string soundFileExt = RalvoVel.GetExtension(_filepath);
            string destinationPath = Sound.GetFullSoundPathWith(soundFileExt);

            // capture immutables for the anonymous delegate
            GMProject project = Sound.project;

            SourceControlAction copyAction = new SourceControlAction("SoundEditor:OpenFile:CopyNew");
            copyAction.CopyFile(_filepath, destinationPath);
            copyAction.OnCompleted.DoEveryTime((c_desc, c_ud) =>
            {
                // Watching resumes only once the copy completes, so the copy itself raises no
                // watcher updates.
                project.Watcher.UnignoreResource(Sound);

                Sound.SetSoundPath(soundFileExt);
                // A new file resets volume to full, 1.0.
                Sound.volume = 1.0f;

                // get rid of any old audio data in the cache
                Command.execute("audio_cache_purge", Sound.name);

                // sound file has changed, tell audio_engine so it can purge it's cache, this fixes a bunch of issues
                Command.execute("sound_file_updated", Sound);
            });
            copyAction.End(false);
        }
    }
}
