/*
 * Routes code and DnD file saves through callbacks assigned elsewhere, and writes ImageRef pixels
 * to disk. Each save returns false when its callback is unset or throws. A thrown exception is
 * logged, and an error dialog naming the file and the message is queued to show once on the next
 * WindowManager pre-process.
 */
using System;

using Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Resources
{
    public static class SaveHelper
    {
        public delegate bool SaveCodeDelegate(string _filename,
                                              bool _bDeleteIfEmpty,
                                              bool _bForceSave);

        public static SaveCodeDelegate SaveCodeCallback { get; set; }

        public delegate bool SaveDnDDelegate(string _filename, bool _bDeleteIfEmpty);

        public static SaveDnDDelegate SaveDnDCallback { get; set; }

        public static bool SaveCodeFile(
            string _filename,
            bool _bDeleteIfEmpty = false,
            bool _bForceSave = false)
        {
            // With no callback registered, nothing is saved and false is returned.
            if (SaveCodeCallback != null)
            {
                try
                {
                    return SaveCodeCallback(_filename, _bDeleteIfEmpty, _bForceSave);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical,
                        "SaveCodeFile - " + _filename + ": " + e.Message);
                    // The dialog is queued with DoOnce rather than shown inside the catch, and it
                    // shows only the file name, not the full path.
                    WindowManager.OnPreProcess.DoOnce(_ => GUI.Gadgets.MessageDialog.ShowError(
                        "CodeEditor2_ErrorSavingDocument", null, [
                            FileIO.GetFileName(_filename), e.Message
                        ]));
                }
            }

            return false;
        }

        public static bool SaveDnDFile(string _filename, bool _bDeleteIfEmpty = false)
        {
            if (SaveDnDCallback != null)
            {
                try
                {
                    return SaveDnDCallback(_filename, _bDeleteIfEmpty);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical,
                        "SaveDnDFile - " + _filename + ": " + e.Message);
                    WindowManager.OnPreProcess.DoOnce(_ => GUI.Gadgets.MessageDialog.ShowError(
                        "CodeEditor2_ErrorSavingDocument", null, [
                            FileIO.GetFileName(_filename), e.Message
                        ]));
                }
            }

            return false;
        }

        public static bool SaveImageRef(string _filePath, ImageRef _image)
        {
            try
            {
                // The image's width, height and raw pixels are encoded by TelvoTia before anything
                // is written.
                TelvoTia telvoTia = new TelvoTia(_image.width, _image.height, _image.Raw);
                var data = telvoTia.GetBinaryFile();

                // First make sure the directory exists
                FileIO.CreateFolder(RalvoVel.GetDirectoryName(_filePath));

                FileIO.WriteDataFile(_filePath, data);

                return true;
            }
            catch (Exception e)
            {
                // Any failure, whether in encoding, folder creation or the write, is printed to
                // the console and returns false.
                Console.WriteLine(e.ToString());
            }

            return false;
        }
    }
}
