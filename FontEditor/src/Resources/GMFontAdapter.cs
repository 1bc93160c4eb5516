using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Utils;
using T1 = System.Tuple<string, string>;
using static SolbeTec.FileAPI.FileSystem;

namespace SolbeTec.Resources {
  /// <summary>
  /// Adapter class for GMFonts
  /// </summary>
  public class GMFontAdapter : IDEResourceAdapter {
    public delegate void TimestampResult(bool _success, DateTime _utc);
    private static ConfirmDialog m_confirmDialog;
    /// <summary>
    /// The last time the font texture was regenerated, in UTC
    /// </summary>
    public DateTime LastFontTexRegenTime => m_fontTexTimestamp;
    /// <summary>
    /// DateTime.MaxValue means the texture timestamp has not been looked up yet. DateTime.MinValue
    /// means the lookup failed, so later calls report failure without touching the disk again.
    /// </summary>
    private DateTime m_fontTexTimestamp = DateTime.MaxValue;

    /// <summary>
    /// Gets the datetime of the last time the font was regenerated
    /// </summary>
    public void GetFontTextureTimestamp(TimestampResult _cb) {
      // A cached value answers right away. Success is reported only when the cached value is not
      // the failure marker, MinValue.
      if (m_fontTexTimestamp != DateTime.MaxValue) {
        _cb?.Invoke(m_fontTexTimestamp != DateTime.MinValue, m_fontTexTimestamp);
        return;
      }

      // A cache miss asks the file system for the texture's last write time. The callback runs
      // from the success or the error handler.
      string texPath = (Resource as GMFont).GetFullFontTexturePath();
      FileSystem.GetFileInfo(texPath, (_result, _data) => {
        System.IO.FileInfo info = (System.IO.FileInfo)_result;

        this.m_fontTexTimestamp = info.LastWriteTimeUtc;
        _cb?.Invoke(true, this.m_fontTexTimestamp);
      }, (FileError _error, string _a1, object _a2) => {
        // A failed lookup is cached as MinValue, so it is not retried until a regeneration sets a
        // real timestamp.
        this.m_fontTexTimestamp = DateTime.MinValue;
        _cb?.Invoke(false, this.m_fontTexTimestamp);
      });
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public GMFontAdapter(ResourceBase _res) : base(_res) {
      (base.Resource as GMFont).StartWatchingForChange(Font_OnChanged);
      // The subscription stays registered for every save until Deleted removes it.
      IDE.OnProjectSaving.DoEveryTime(OnProjectSaving);
    }

    private void OnProjectSaving() {
      GMFont font = Resource as GMFont;

      // Default font will not be safe to access
      if ((font is null) || (font.project is null) || !font.IsActive) {
        return;
      }

      // A bitmap is generated only for a dirty font that can produce one, and only when the font's
      // folder under the project directory exists after macro expansion.
      if (font.isDirty && font.canGenerateBitmap && FileIO.CheckFolderExists(MacroExpansion.Expand(RalvoVel.Combine(RalvoVel.GetDirectoryName(font.project.pathToYYP), font.GetDirectory())))) {
        string fontTexturePath = font.GetFullFontTexturePath();
        RegenerateFontTextureIfRequired(fontTexturePath);
      }
    }

    /// <summary>
    /// Checks if the font texture needs to be regenerated, and attempts to do so if true
    /// </summary>
    /// <param name="fontTexturePath">The full texture path</param>
    private bool RegenerateFontTextureIfRequired(string fontTexturePath) {
      // The existence check blocks on wait(). Its result decides whether to back up the old
      // texture and which console message to print.
      bool result = false,
        fontExists = FileExists(fontTexturePath).wait() == FileError.OK;

      GMFont font = Resource as GMFont;
      // A missing texture forces regeneration even when regenerateBitmap is false.
      if (font.regenerateBitmap || !fontExists) {
        ProjectFileWatcher watcher = ProjectManager.Current?.Watcher;
        // Watcher events are ignored while the texture and its backups are written, so those
        // writes are not picked up as external changes. UnignoreResource runs on every path
        // through this block.
        watcher?.IgnoreResource(font);

        if (fontExists) {
          // Before regenerating the texture, make a copy of the existing one. In case it has changes that the regeneration could not retain
          string backupName = GMFont.GetFontBackupFilename(fontTexturePath);
          CopyFile(fontTexturePath, backupName).wait();
          // The companion .yy file is backed up next to the png under the same base name, with
          // only the extension swapped.
          CopyFile(fontTexturePath.Replace(".png", ".yy"), backupName.Replace(".png", ".yy")).wait();
        }

        TextureRef texture = null;
        // The texture is generated only on the main thread. On any other thread texture stays
        // null, so nothing is saved and the method returns false.
        if (IDE.IsMainThread) {
          texture = TextureHelper.GenerateFontTexture(font);
        }

        if (texture != null) {
          SaveTexture(fontTexturePath, texture);
          // Recording the regeneration time here refreshes the cache without another file query.
          m_fontTexTimestamp = DateTime.UtcNow;
          if (fontExists) {
            StudioConsole.WriteLine(eOutputStream.Output, Language.GetString("Save_RegeneratedFont", font.name));
          } else {
            StudioConsole.WriteLine(eOutputStream.Output, Language.GetString("Save_RegeneratedFont_NoneExisted", font.name));
          }
          result = true;
        }

        // Assume that it worked, so stop trying to regenerate.
        font.regenerateBitmap = false;
        watcher?.UnignoreResource(font);
      }

      return result;
    }

    /// <summary>
    /// Opens a file picker for selecting a TTF file
    /// </summary>
    public void BrowseIncludeTTF(Action<string> _resultCB) {
      GMFont font = Resource as GMFont;
      string filterString = Language.GetString("FileFilters_Info");

      IOpenFileDialog browseFontDialog = OpenFileDialog();
      browseFontDialog.Filters.Add(new T1(Language.GetString("FileFilters_AllSupported"), "*.ttf;*.tte;*.otf"));
      browseFontDialog.Filters.Add(new T1(string.Format(filterString, "TrueType"), "*.ttf"));
      browseFontDialog.Filters.Add(new T1(string.Format(filterString, "TrueType EUCD"), "*.tte"));
      browseFontDialog.Filters.Add(new T1(string.Format(filterString, "OpenType"), "*.otf"));
      browseFontDialog.MultiSelect = false;
      browseFontDialog.Title = Language.GetString("fonteditor_selectttf");

      browseFontDialog.ShowDialog((_result, _) => {
        string file = _result as string;
        // Choosing the file already in use, after macro expansion, returns it without copying or
        // deleting anything.
        if (MacroExpansion.Expand(font.TTFName) == file) {
          _resultCB.Invoke(file);
          return;
        }

        SourceControlAction scAction = new SourceControlAction($"Font editor include TTF", null);
        ProjectInfo.Current?.Watcher?.IgnoreResource(font);

        // The previous TTF is queued for deletion only when it exists. The existence check blocks,
        // so the delete is queued before the copy.
        if (!string.IsNullOrEmpty(font.TTFName)) {
          FileExists(font.TTFName, (_r, _d) => {
            if ((FileError)_r == FileError.OK) {
              scAction.DeleteFile(font.TTFName);
            }
          }).wait();
        }

        // The chosen file is copied into the font's own folder and keeps its original file name.
        string destFile = RalvoVel.Combine(RalvoVel.GetDirectoryName(font.project.pathToYYP), font.GetDirectory(), RalvoVel.GetFileName(file));

        scAction.CopyFile(file, destFile);
        // TTFName is updated only when the source-control action completes, not when the copy is
        // queued.
        scAction.OnCompleted.DoOnce((string a, object b) => {
          font.TTFName = destFile;
        });
        scAction.End();
        ProjectInfo.Current?.Watcher?.UnignoreResource(font);

        // The callback gets the picked source path, not the copied destination path.
        _resultCB.Invoke(file);
      }, (a, b, c) => {
        _resultCB.Invoke(null);
      });
    }

    public static void BrowseFromFile(GUI.GUIBase _owner, Action<string> _selectedFile) {
      // Only one confirm dialog exists at a time, because a new browse closes any earlier one.
      m_confirmDialog?.Destroy();

      IOpenFileDialog dialog = OpenFileDialog();

      dialog.MultiSelect = false;
      dialog.InitialDirectory = null;
      dialog.Filters.Add(new T1(Language.GetString("FileFilters_Info", "TXT,CSV"), "*.txt;*.csv;*.*"));
      dialog.ShowDialog((a, b) => {
        string file = a as string, ext = RalvoVel.GetExtension(file).ToLower();
        // Extensions are compared in lower case. Any file that is not .txt or .csv needs
        // confirmation before it is passed on.
        if (ext != ".txt" && ext != ".csv") {
          m_confirmDialog = ConfirmDialog.ShowDialog("OKCancelDialog", (_result) => {
            if (_result == ConfirmDialog.eResult.Yes) {
              _selectedFile.Invoke(file);
            }
            // We don't need a cancel/no call as the browse events are immediately closed.
          }, "fonteditor_fromfile_dialog", "IDE_Warning");
          if (m_confirmDialog != null) {
            m_confirmDialog.OnDestroyed.DoEveryTime((_g) => { m_confirmDialog = null; });
            if (_owner != null) {
              // Closing the owner also closes the pending confirm dialog, so the selection
              // callback cannot fire after the owner is gone.
              _owner.OnDestroyed.DoEveryTime(
                (_g) => {
                  m_confirmDialog?.Destroy();
                }
              );
            }
          }
        } else {
          _selectedFile.Invoke(file);
        }
      });
    }

    /// <summary>
    /// Gets all commands used to save the resource
    /// </summary>
    public override IEnumerable<IExecutableCommand> GetSaveCommands() {
      GMFont font = Resource as GMFont;
      // A TTF copy left behind after includeTTF was turned off is deleted on save, and its name is
      // cleared.
      if (!font.includeTTF && !string.IsNullOrWhiteSpace(font.TTFName)) {
        yield return ExecutableCommand.Of($"GMFontAdapter -- Delete .TTF for {font.name}", () => {
          font.WhileNotWatchingFilesDo(() => {
            FileIO.DeleteFile(font.TTFName);
            font.TTFName = null;
          });
        });
      }
    }

    /// <summary>
    /// Saves the texture to file
    /// </summary>
    /// <param name="_fullPath">The full texture filename to save</param>
    private void SaveTexture(string _fullPath, TextureRef _texture) {
      // Load the data from the texture
      uint[] texData = _texture.GetActualTexture().GetPixelsToArray();
      // A texture with no pixel data writes nothing, and any existing file is left unchanged.
      if (texData != null) {
        TelvoTia img = new TelvoTia(_texture.width, _texture.height, texData);
        byte[] data = img.GetBinaryFile(ImageFormat.PNG);

        // Save image to file
        FileIO.WriteDataFile(_fullPath, data);
      }
    }

    /// <summary>
    /// Called when the wrapped resource has been deleted from the project
    /// </summary>
    public override void Deleted() {
      (Resource as GMFont)?.StopWatchingForChange(Font_OnChanged);
      IDE.OnProjectSaving.Remove(OnProjectSaving);
      base.Deleted();
    }

    /// <summary>
    /// Called after the wrapped resource has been duplicated
    /// </summary>
    public override void PostDuplicate(ResourceBase _from) {
      base.PostDuplicate(_from);

      GMFont fromFont = _from as GMFont;
      GMFont toFont = Resource as GMFont;

      if ((fromFont != null) && (toFont != null)) {
        // The source paths are built from the new font's location using the old font's name,
        // because duplication has already placed the old-named files in the new font's folder.
        string fromFontTexturePath = toFont.GetFullFontTexturePath(fromFont.name);
        string fromBackupName = GMFont.GetFontBackupFilename(fromFontTexturePath);
        // Despite the variable name, this is the .yy backup that sits next to the png backup.
        string fromOldPNGBackupName = fromBackupName.Replace(".png", ".yy");
        string toFontTexturePath = toFont.GetFullFontTexturePath();
        string toBackupName = GMFont.GetFontBackupFilename(toFontTexturePath);
        string toOldPNGBackupName = toBackupName.Replace(".png", ".yy");

        // Move the textures if they exist
        if (FileIO.CheckFileExists(fromFontTexturePath)) {
          FileIO.MoveFile(fromFontTexturePath, toFontTexturePath);
        }
        if (FileIO.CheckFileExists(fromBackupName)) {
          FileIO.MoveFile(fromBackupName, toBackupName);
        }
        if (FileIO.CheckFileExists(fromOldPNGBackupName)) {
          FileIO.MoveFile(fromOldPNGBackupName, toOldPNGBackupName);
        }
      }
    }

    /// <summary>
    /// Called when the resource has changed on disk
    /// </summary>
    /// <param name="_sender">The resource that has changed</param>
    /// <param name="_property">The name of the property that changed</param>
    private void Font_OnChanged(object _sender, string _property) {
      GMFont res = (_sender as GMFont);
      if (res == null) {
        return;
      }

      // Only a fontName change is handled here. An unavailable style falls back to the first style
      // the new font offers, and it is left alone when the font reports no styles.
      if (_property == "fontName") {
        // new font name... check style name compatibility:
        IEnumerable<string> fontStyles = FontManager.GetFontStyles(res.fontName);
        if (!fontStyles.Contains(res.styleName) && fontStyles.Any()) {
          res.styleName = fontStyles.First();
        }
      }
    }
  }
}
