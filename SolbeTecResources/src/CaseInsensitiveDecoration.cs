/*
 * Wraps delegates that take paths so each path argument is first resolved to the real casing of an
 * existing entry, then passed to the wrapped function. All wrappers share one CaseInsensitiveIO
 * backed by the real file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Directory = System.IO.Directory;
using Path = System.IO.Path;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using DirectoryInfo = System.IO.DirectoryInfo;

namespace SolbeTec.Resources
{
    public interface ISystemIO
    {
        bool EntryExists(string path);
        string[] GetEntriesNames(string path);
    }

    public static class CaseInsensitiveDecoration
    {
        // ReSharper disable once MemberCanBePrivate.Global
        public static readonly CaseInsensitiveIO CaseInsensitiveFileFinder = new CaseInsensitiveIO(new SystemIOAdapter());

        /// <summary>
        /// Replaces the caller's delegate in place. The old delegate is captured in a local, so the
        /// new lambda calls the original rather than itself.
        /// </summary>
        public static void Decorate<TResult>(ref Func<string, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = _path => oldFunc(ToCaseInsensitive(_path));
        }

        public static void Decorate<TResult, TData>(ref Func<string, TData, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (_path, _data) => oldFunc(ToCaseInsensitive(_path), _data);
        }

        public static void Decorate<TResult>(ref Func<string, string, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (_from, _to) => oldFunc(ToCaseInsensitive(_from), ToCaseInsensitive(_to));
        }

        /// <summary>
        /// Only the first two strings are resolved as paths; the third is passed through unchanged.
        /// </summary>
        public static void Decorate<TResult>(ref Func<string, string, string, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (_from, _to, _) => oldFunc(ToCaseInsensitive(_from), ToCaseInsensitive(_to), _);
        }

        public static void Decorate<TResult, TData1, TData2, TData3>(
            ref Func<string, TData1, TData2, TData3, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (_path, _arg1, _arg2, _arg3) => oldFunc(ToCaseInsensitive(_path), _arg1, _arg2, _arg3);
        }

        /// <summary>
        /// Backslashes become slashes and a trailing slash is dropped before lookup. An empty path,
        /// or one that is only "/", yields null.
        /// </summary>
        public static string ToCaseInsensitive(this string _path)
        {
            return CaseInsensitiveFileFinder.FindEntryPlatformSafe(_path);
        }
    }
}
