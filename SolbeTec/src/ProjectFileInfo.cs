/*
 * Pairs a file path with a timestamp and a name taken from the path's file name without its
 * extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec;

public class ProjectFileInfo
{
    public string Path;
    public string Name;
    public DateTime TimeStamp;
    
    public ProjectFileInfo(string _path, DateTime _timestamp)
    {
        Path = _path;
        Name = RalvoVel.GetFileNameWithoutExtension(_path);
        TimeStamp = _timestamp;
    }
}
