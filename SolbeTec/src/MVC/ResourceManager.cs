/*
 * Declares the resource manager's error type, which prefixes every message with "Error: ", and the
 * delegate signatures the static partial ResourceManager class uses for import progress, import
 * counts and view updates and renames.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;


using AudioGroup = System.Collections.Generic.Dictionary<string, object>;
using SoundsList = System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>;
using SolbeTec.Core;
using SolbeTec.Resources;

namespace SolbeTec.MVC
{
    /// <summary>Exception for the resource manager</summary>
    public class ResourceManagerException : Exception
    {
        /// <summary>
        /// The text is wrapped by string.Format, so "bad path" becomes the message "Error: bad
        /// path".
        /// </summary>
        public ResourceManagerException(string _text)
            : base(string.Format("Error: {0}", _text))
        {
        }
    }

    public static partial class ResourceManager
    {
        public delegate void ImportProgressDelegate(float _progress);
        public delegate void ImportResultDelegate(int _imported);
        public delegate void ViewsUpdated();
        public delegate void ViewRenamed(string _newName, string _originalName);
    }
}
