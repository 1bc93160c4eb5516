/*
 * Imports one extension resource from a legacy XML project file into a new model and copies its
 * files into the new project layout. ReadFromXml walks each child of the extension root and fills
 * the model field by field. It hands each file entry to GMExtensionFile.ReadFromXmlNode. When a
 * source project is given, it also copies each file and proxy file, plus the platform source
 * folders, from the old resource folder to the new one. Files ending in .gml pass through
 * CopyAndReparseFile, which rewrites their code section by section with GML1XReparse and sets
 * GMLReparsed. The finished model is registered with ResourceManager as the last step.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.MVCFormat;
using SolbeTec.MVC;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO;
namespace SolbeTec.GMX
{
    /// <summary>
    /// Importer for one extension resource; Name, ResourceFileName, ResourceTreePath and
    /// ResourceIndex used below are not declared here and come from the base class.
    /// </summary>
    sealed class GMExtension : GMXResource
    {
        internal override string GetResFileExt()
        {
            return ".extension.gmx";
        }

        /// <summary>
        /// Reset to false at the start of each ReadFromXml and set to true once a .gml file's text
        /// has been read for reparsing, so after an import it tells whether any code was rewritten.
        /// </summary>
        internal bool GMLReparsed { get; private set; }
        /// <summary>
        /// Splits extension code into #define sections and reparses each one separately, handing
        /// GMXFile.GML1XReparse one section's body at a time. A #define line closes the current
        /// section and starts a new one named by its second token; every other line is added to the
        /// current body. Example: "#define a\nx=1;\n#define b\ny=2;" yields "#define a" followed by
        /// the reparsed "x=1;", then "#define b" followed by the reparsed "y=2;".
        /// </summary>
        internal string GML1XReparse(string _code, string _name)
        {
            // Splitting on both the platform newline and a bare "\n" handles either line ending,
            // and RemoveEmptyEntries drops blank lines, so they never reach a section body.
            string[] codeLines = _code.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);

            var outCode = new StringBuilder();
            var codeSection = new StringBuilder();

            string secName = "";
            foreach (string line in codeLines)
            {
                string trimmedLine = line.Trim();
                // The test uses the trimmed line so indented #define lines still start a section,
                // while body lines are kept untrimmed.
                if (trimmedLine.StartsWith("#define"))
                {
                    // Flushes the previous section only when it has a name and a non-empty body,
                    // so lines before the first #define, or under a #define with no name, are not
                    // written to the output.
                    if (!String.IsNullOrEmpty(secName) && !String.IsNullOrEmpty(codeSection.ToString()))
                    {
                        outCode.AppendFormat("#define {0}", secName);
                        outCode.AppendLine();
                        string reparsedGML = GMXFile.GML1XReparse(codeSection.ToString(), _name, false, true);
                        outCode.AppendLine(reparsedGML);
                    }
                    // With a single space, "#define foo" gives the name foo; two separators in a
                    // row produce an empty token, so "#define  foo" gives an empty name and its
                    // body is left out.
                    var split = trimmedLine.Split(new Char[] { ' ', '\t' });
                    if (split.Length > 1)
                    {
                        secName = split[1];
                    }
                    else
                    {
                        secName = String.Empty;
                    }
                    // Clears the body so the next section starts empty.
                    codeSection.Length = 0;
                }
                else
                {
                    codeSection.AppendLine(line);
                }
            }
            // The last section has no following #define to close it, so it is flushed here under
            // the same rule.
            if (!String.IsNullOrEmpty(secName) && !String.IsNullOrEmpty(codeSection.ToString()))
            {
                outCode.AppendFormat("#define {0}", secName);
                outCode.AppendLine();
                string reparsedGML = GMXFile.GML1XReparse(codeSection.ToString(), _name, false, true);
                outCode.AppendLine(reparsedGML);
            }
            return outCode.ToString();
        }

        protected override string ValidateResourceName(string _intendedName)
        {
            // Every character outside ASCII letters, digits and underscore becomes an underscore
            // before the base class applies its own checks. For example, "my-ext 2" becomes
            // "my_ext_2".
            string validName = Regex.Replace(_intendedName, @"[^0-9a-zA-Z_]", "_");
            return base.ValidateResourceName(validName);
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            // The lists are created up front so the list cases below can add to them directly, and
            // an extension without those nodes ends with empty lists rather than null.
            GMExtension_Model ext = IDE.ModelManager.CreateObject<GMExtension_Model>("GMExtension");
            ext.iosSystemFrameworkEntries = new List<GMExtensionFrameworkEntry_Model>();
            ext.iosThirdPartyFrameworkEntries = new List<GMExtensionFrameworkEntry_Model>();
            ext.androidPermissions = new List<string>();
            ext.IncludedResources = new List<string>();
            ext.files = new List<GMExtensionFile_Model>();
            // Both flags start true, so a file without androidProps or iosProps nodes still gets
            // its platform source folders copied after the loop.
            ext.androidProps = true;
            ext.iosProps = true;

            // The validated name is also passed to each file reader, which uses it in its
            // conversion log message.
            ext.name = ValidateResourceName(Name);
            GMLReparsed = false;

            XmlNodeList nodes = _doc.SelectNodes("/extension/*");
            foreach (XmlNode node in nodes)
            {
                String nodeName = node.Name;
                switch (nodeName)
                {
                    case "date":
                    case "name":
                        //Ignored because we already know this stuff or don't need it
                        break;
                    case "ConfigOptions":
                        foreach (XmlNode configNode in node.SelectNodes("Config"))
                        {
                            // Each Config needs a name attribute and a numeric CopyToMask child. A
                            // missing attribute or child throws NullReferenceException, and a
                            // non-numeric mask throws FormatException.
                            string configName = configNode.Attributes["name"].Value;
                            long copyToMask = Convert.ToInt64(configNode.SelectSingleNode("CopyToMask").InnerText);
                            // The default config sets the mask directly; any other name is pushed
                            // first so the assignment is made while that config is pushed, then
                            // popped.
                            if (configName.Equals("default", StringComparison.OrdinalIgnoreCase))
                            {
                                ext.copyToTargets = copyToMask;
                            }
                            else
                            {
                                ext.PushConfig(configName, false);
                                ext.copyToTargets = copyToMask;
                                ext.PopConfig(true);
                            }
                        }
                        break;
                    case "version":
                        ext.version = (String)node.InnerText;
                        break;
                    case "license":
                        ext.license = (String)node.InnerText;
                        break;
                    case "classname":
                        ext.classname = (String)node.InnerText;
                        break;
                    case "installdir":
                        ext.installdir = (String)node.InnerText;
                        break;
                    case "ProductID":
                        ext.productID = node.InnerText;
                        break;
                    case "packageID":
                        ext.packageID = node.InnerText;
                        break;
                    case "androidclassname":
                        ext.androidclassname = (String)node.InnerText;
                        break;
                    case "androidinject":
                        ext.androidinject = (String)node.InnerText;
                        break;
                    case "androidmanifestinject":
                        ext.androidmanifestinject = (String)node.InnerText;
                        break;
                    case "gradleinject":
                        ext.gradleinject = (String)node.InnerText;
                        break;
                    case "androidactivityinject":
                        ext.androidactivityinject = (String)node.InnerText;
                        break;
                    case "androidsourcedir":
                        ext.androidsourcedir = (String)node.InnerText;
                        break;
                    case "macsourcedir":
                        ext.macsourcedir = (String)node.InnerText;
                        break;
                    case "maccompilerflags":
                        ext.maccompilerflags = (String)node.InnerText;
                        break;
                    case "maclinkerflags":
                        ext.maclinkerflags = (String)node.InnerText;
                        break;
                    case "iosplistinject":
                        ext.iosplistinject = (String)node.InnerText;
                        break;
                    case "description":
                        ext.description = (String)node.InnerText;
                        break;
                    case "helpfile":
                        ext.helpfile = (String)node.InnerText;
                        break;
                    case "author":
                        ext.author = node.InnerText;
                        break;
                    case "sourcedir":
                        ext.sourcedir = (String)node.InnerText;
                        break;
                    case "androidPermissions":
                        foreach(XmlNode permNode in node.ChildNodes)
                        {
                            if(permNode.Name == "Permission")
                            {
                                ext.androidPermissions.Add(permNode.InnerText);
                            }
                        }
                        break;
                    case "IncludedResources":
                        foreach (XmlNode inclNode in node.ChildNodes)
                        {
                            if (inclNode.Name == "Resource")
                            {
                                ext.IncludedResources.Add(inclNode.InnerText);
                            }
                        }
                        break;
                    case "iosSystemFrameworks":
                        foreach (XmlNode framNode in node.ChildNodes)
                        {
                            GMExtensionFrameworkEntry_Model frameworkEntry = IDE.ModelManager.CreateObject<GMExtensionFrameworkEntry_Model>("GMExtensionFrameworkEntry");
                            // An entry is weak when it has a weak attribute whose value is
                            // anything but "0". So weak="1" is weak, and a missing attribute is
                            // not.
                            frameworkEntry.weakReference = (framNode.Attributes["weak"] != null && framNode.Attributes["weak"].Value != "0");
                            frameworkEntry.frameworkName = framNode.InnerText;
                            ext.iosSystemFrameworkEntries.Add(frameworkEntry);
                        }
                        break;
                    case "iosThirdPartyFrameworks":
                        foreach (XmlNode framNode in node.ChildNodes)
                        {
                            GMExtensionFrameworkEntry_Model frameworkEntry = IDE.ModelManager.CreateObject<GMExtensionFrameworkEntry_Model>("GMExtensionFrameworkEntry");
                            frameworkEntry.weakReference = (framNode.Attributes["weak"] != null && framNode.Attributes["weak"].Value != "0");
                            frameworkEntry.frameworkName = framNode.InnerText;
                            ext.iosThirdPartyFrameworkEntries.Add(frameworkEntry);
                        }
                        break;
                    case "androidProps":
                        ext.androidProps = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "iosProps":
                        ext.iosProps = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    // Each file is added to the model whether or not it gets copied; copying
                    // happens only when a source project was given.
                    case "files":
                        foreach (XmlNode fileNode in node.SelectNodes("file"))
                        {
                            GMExtensionFile_Model extFile = GMExtensionFile.ReadFromXmlNode(fileNode, ext.name);
                            if(_gmx != null)
                            {
                                // Old files live in the resource's folder under the source project
                                // path; new ones go under the project_dir placeholder joined with
                                // the model's resource directory.
                                string origDir = RalvoVel.Combine(_gmx.m_GMXPath, ResourceFileName);
                                string newDir = RalvoVel.Combine("${project_dir}", ext.resourceDirectory());
                                if (!Directory.Exists(RalvoVel.GetDirectoryName(newDir)))
                                {
                                    Directory.CreateDirectory(RalvoVel.GetDirectoryName(newDir));
                                }
                                string fileName = extFile.filename;
                                string origFileName;
                                string newFileName;
                                // Names that are rooted or climb out with .. are not copied, so
                                // only paths inside the old resource folder are read and written.
                                if (IsNameInsideFolder(fileName))
                                {
                                    origFileName = RalvoVel.Combine(origDir, fileName);
                                    newFileName = RalvoVel.Combine(newDir, fileName);
                                    CopyAndReparseFile(fileName, origFileName, newFileName);
                                }
                                // Proxy files are copied under the same rule, skipping any whose
                                // name leaves the folder.
                                foreach(GMProxyFile_Model proxFile in extFile.ProxyFiles)
                                {
                                    if (!IsNameInsideFolder(proxFile.proxyName))
                                    {
                                        continue;
                                    }
                                    origFileName = RalvoVel.Combine(origDir, proxFile.proxyName);
                                    newFileName = RalvoVel.Combine(newDir, proxFile.proxyName);
                                    CopyAndReparseFile(proxFile.proxyName, origFileName, newFileName);
                                }
                            }
                            ext.files.Add(extFile);
                        }
                        break;
                    default:
                        GMXHelper.LogUnknownNode("GMExtension", node);
                        break;
                }
            }

            // Runs after the loop so androidProps and iosProps reflect any value read from the
            // file.
            if (ext.androidProps || ext.iosProps)
            {
                if (_gmx != null)
                {
                    string origDir = RalvoVel.Combine(_gmx.m_GMXPath, ResourceFileName);
                    string newDir = RalvoVel.Combine("${project_dir}", ext.resourceDirectory());
                    if (ext.androidProps)
                    {
                        string origSrcDir = RalvoVel.Combine(origDir, "AndroidSource");
                        string newSrcDir = RalvoVel.Combine(newDir, "AndroidSource");
                        // AndroidSource is copied for Android; for iOS, both iOSSource and
                        // iOSSourceFromMac are copied.
                        CopyLongDirectory(origSrcDir, newSrcDir);
                    }
                    if (ext.iosProps)
                    {
                        string origSrcDir = RalvoVel.Combine(origDir, "iOSSource");
                        string newSrcDir = RalvoVel.Combine(newDir, "iOSSource");
                        CopyLongDirectory(origSrcDir, newSrcDir);

                        origSrcDir = RalvoVel.Combine(origDir, "iOSSourceFromMac");
                        newSrcDir = RalvoVel.Combine(newDir, "iOSSourceFromMac");
                        CopyLongDirectory(origSrcDir, newSrcDir);

                    }
                }

            }
            // Registration comes last so the model already holds all files and settings when the
            // resource manager receives it.
            ResourceManager.ResourceImported(ext, ResourceTreePath, ResourceIndex);
        }


        /// <summary>
        /// Returns false for a rooted path or for any segment equal to .. after trimming, and true
        /// otherwise, including for null or empty input. Both slash kinds separate segments.
        /// Example: "sub/a.gml" gives true, while "sub/../../a.gml" and "C:\a.gml" give false.
        /// </summary>
        private static bool IsNameInsideFolder(string _name)
        {
            if (String.IsNullOrEmpty(_name))
            {
                return true;
            }
            if (Path.IsPathRooted(_name))
            {
                return false;
            }
            foreach (string part in _name.Split('/', '\\'))
            {
                if (part.Trim() == "..")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps both paths with BeginLongPath and copies between the mapped paths. It then releases
        /// the destination mapping inside the source callback and the source mapping afterwards.
        /// Every call waits, so the copy is finished when the method returns.
        /// </summary>
        private void CopyLongDirectory(string _srcDir, string _destDir)
        {
            string mappedSrc = String.Empty;
            string mappedDest = String.Empty;
            FileSystem.BeginLongPath(_srcDir, (_mappedSrc, _udSrc) =>
            {
                mappedSrc = (String)_mappedSrc;
                FileSystem.BeginLongPath(_destDir, (_mappedDest, _udDest) =>
                {
                    mappedDest = (String)_mappedDest;
                    FileSystem.CopyDirectory(mappedSrc, mappedDest, null, null, 0, null).wait();
                }, null).wait();
                FileSystem.EndLongPath(mappedDest).wait();
            }, null).wait();
            FileSystem.EndLongPath(mappedSrc).wait();
        }

        private void CopyAndReparseFile(string _filename, string _srcName, string _destName)
        {
            // The check is case-sensitive, so only names ending in lowercase .gml are reparsed;
            // everything else is copied unchanged.
            if (_srcName.EndsWith(".gml"))
            {
                // The first callback receives the file text. It reparses it with the section-based
                // GML1XReparse, creates the destination folder and writes the result in Create
                // mode. The outer wait blocks until ReadText completes.
                FileSystem.ReadText(_srcName, (a, b) =>
                {
                    GMLReparsed = true;
                    string code = a.ToString();
                    string reparsedCode = GML1XReparse(code, _filename);
                    FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(_destName)).wait();
                    FileSystem.WriteText(_destName, reparsedCode, null, null, eFileMode.Create).wait();
                }, (a, b, c) => { }).wait();
            }
            else
            {
                // Non-code files are copied as they are; the caller has already created the parent
                // of the new resource folder.
                FileSystem.CopyFile(_srcName, _destName).wait();
            }
        }

    }
}
