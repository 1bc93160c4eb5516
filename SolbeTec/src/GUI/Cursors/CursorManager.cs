using System;
using System.Collections.Generic;
using System.IO;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Cursors
{
    /// <summary>
    /// The mouse cursors the skin provides, by name (the file name without its extension): read
    /// from the current skin's Cursors folder, with the default skin's as a fallback. A few
    /// names ("default", "wait", "ibeam", "hand", "no") are the system's own cursors.
    /// </summary>
    public static class CursorManager
    {
        public static readonly string[] SupportedFileTypes = { ".png" };

        private static readonly Dictionary<string, MouseCursor> ms_cursors = new Dictionary<string, MouseCursor>(StringComparer.OrdinalIgnoreCase)
        {
            { "default", MouseCursor.Default },
            { "wait", MouseCursor.Wait },
            { "ibeam", MouseCursor.IBeam },
            { "hand", MouseCursor.Hand },
            { "no", MouseCursor.No },
        };

        public static string CurrentSkinCursorDirectory { get; private set; } = RalvoVel.Combine("${current_skin}", "Cursors");
        public static string DefaultSkinCursorDirectory { get; private set; } = RalvoVel.Combine("${current_skin}", "Cursors");

        //---------------------------------------------------------------------------
        /// <summary>
        /// The current skin's folder is fixed at the skin chosen now; the default one keeps
        /// following the ${current_skin} macro as set at start-up.
        /// </summary>
        public static void UpdateDirectories()
        {
            CurrentSkinCursorDirectory = RalvoVel.Combine("${current_skin}", "Cursors").Expand();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds every cursor image in the folder; with _onlyIfMissing, names already known are kept.
        /// </summary>
        public static void AddCursorFolder(string _folder, bool _onlyIfMissing)
        {
            string folder = _folder.Expand();
            if (!Directory.Exists(folder))
                return;
            foreach (var file in Directory.GetFiles(folder))
            {
                if (Array.IndexOf(SupportedFileTypes, Path.GetExtension(file).ToLowerInvariant()) >= 0)
                    AddCursorFromFilename(file, _onlyIfMissing);
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Reads a cursor image; its hot spot is the centre of the image.
        /// </summary>
        public static void AddCursorFromFilename(string _filename, bool _onlyIfMissing)
        {
            string name = Path.GetFileNameWithoutExtension(_filename);
            if (_onlyIfMissing && ms_cursors.ContainsKey(name))
                return;
            try
            {
                using var stream = File.OpenRead(_filename);
                var image = StbImageSharp.ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                ms_cursors[name] = new MouseCursor(image.Width / 2, image.Height / 2, image.Width, image.Height, image.Data);
            }
            catch (Exception e)
            {
                throw new CursorManagerException(_filename + ": " + e.Message);
            }
        }

        //---------------------------------------------------------------------------
        public static void RemoveCursor(string _name)
        {
            ms_cursors.Remove(_name);
        }

        //---------------------------------------------------------------------------
        public static bool HasCursor(string _name) => _name != null && ms_cursors.ContainsKey(_name);

        //---------------------------------------------------------------------------
        /// <summary>
        /// Shows the named cursor on the current desktop; an unknown or null name shows the
        /// default one.
        /// </summary>
        public static void SetCursor(string _name)
        {
            if (_name == null || !ms_cursors.TryGetValue(_name, out var cursor))
                cursor = MouseCursor.Default;
            var desktop = DesktopManager.Current;
            if (desktop != null)
                desktop.Cursor = cursor;
        }
    }
}
