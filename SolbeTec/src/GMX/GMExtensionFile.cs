/*
 * Reads one extension file entry from XML into a model, delegating function, constant and proxy
 * file children to the nested Function, Constant and ProxyFile readers. Each of those builds its
 * own model from child element names. After reading, the outer reader checks functions with more
 * than four arguments for mixed argument types when the file is of kind 1 or has proxy files, and
 * logs a conversion message for each such function.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.MVCFormat;
using System.Xml;
namespace SolbeTec.GMX
{
    public class GMExtensionFile
    {
        /// <summary>
        /// _extensionName is used only in the conversion log message raised by the argument check
        /// below.
        /// </summary>
        public static GMExtensionFile_Model ReadFromXmlNode(XmlNode _node, string _extensionName = "")
        {
            GMExtensionFile_Model extFile = IDE.ModelManager.CreateObject<GMExtensionFile_Model>("GMExtensionFile");
            // All three lists are created before reading, so a file with no functions, constants
            // or proxy files yields empty lists, and the check below can read ProxyFiles.Count.
            extFile.functions = new List<GMExtensionFunction_Model>();
            extFile.constants = new List<GMExtensionConstant_Model>();
            extFile.ProxyFiles = new List<GMProxyFile_Model>();

            foreach (XmlNode node in _node.ChildNodes)
            {
                string nodeName = node.Name;
                switch (nodeName)
                {
                    case "ConfigOptions":
                        {
                            // Same rule as the extension-level config reader: the default config
                            // sets copyToTargets directly, and any other name sets it between
                            // PushConfig and PopConfig. A missing name attribute or CopyToMask
                            // child throws, as does a non-numeric mask.
                            XmlNodeList configs = node.SelectNodes("Config");
                            foreach (XmlNode configNode in configs)
                            {
                                string configName = configNode.Attributes["name"].Value;
                                long copyToMask = Convert.ToInt64(configNode.SelectSingleNode("CopyToMask").InnerText);
                                if (configName.Equals("default", StringComparison.OrdinalIgnoreCase))
                                {
                                    extFile.copyToTargets = copyToMask;
                                }
                                else
                                {
                                    extFile.PushConfig(configName, false);
                                    extFile.copyToTargets = copyToMask;
                                    extFile.PopConfig(true);
                                }
                            }
                        }
                        break;
                    case "filename":
                        extFile.filename = node.InnerText;
                        break;
                    case "origname":
                        extFile.origname = node.InnerText;
                        break;
                    case "init":
                        extFile.init = node.InnerText;
                        break;
                    case "final":
                        extFile.final = node.InnerText;
                        break;
                    case "kind":
                        // kind must be an integer string; otherwise Convert.ToInt32 throws
                        // FormatException.
                        extFile.kind = Convert.ToInt32(node.InnerText);
                        break;
                    case "uncompress":
                        extFile.uncompress = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "functions":
                        foreach (XmlNode fnode in node.SelectNodes("function"))
                        {
                            extFile.functions.Add(Function.ReadFromXmlNode(fnode));
                        }                        
                        break;
                    case "constants":
                        foreach (XmlNode cnode in node.SelectNodes("constant"))
                        {
                            extFile.constants.Add(Constant.ReadFromXmlNode(cnode));
                        }                                              
                        break;
                    case "ProxyFiles":
                        foreach (XmlNode cnode in node.SelectNodes("ProxyFile"))
                        {
                            extFile.ProxyFiles.Add(ProxyFile.ReadFromXmlNode(cnode));
                        }
                        break;
                    // Unlike the nested readers, this reader skips unknown children without
                    // logging.
                    default:
                        // Ignored node
                        break;
                }
            }
            
            // Applies to files of kind 1 or files with proxy files. Only functions with argCount
            // above 4 are checked, and argCount is the declared value, not args.Count.
            if (extFile.kind == 1 || extFile.ProxyFiles.Count > 0)
            {
                foreach (GMExtensionFunction_Model value in extFile.functions)
                {
                    if (value.argCount > 4)
                    {
                        // Every arg is compared with the first, and the first mismatch logs once
                        // and stops, so a function is reported at most once. Example: args
                        // 1,1,2,1,1 with argCount 5 logs at the third entry. args must hold at
                        // least one entry here, since args[0] throws ArgumentOutOfRangeException
                        // on an empty list.
                        int argType = value.args[0];

                        foreach (int type in value.args)
                        {
                            if (argType != type)
                            {
                                GMXFile.WriteLocalisedConversionLog("ConversionLog_ExtensionError", new string[] { value.name, _extensionName });
                                break;
                            }
                        }
                    }
                }
            }

            return extFile;
        }

        public class Function
        {
            public static GMExtensionFunction_Model ReadFromXmlNode(XmlNode _node)
            {
                GMExtensionFunction_Model extFunc = IDE.ModelManager.CreateObject<GMExtensionFunction_Model>("GMExtensionFunction");
                // args starts empty, so a function without an args node has no argument types.
                extFunc.args = new List<int>();
                foreach (XmlNode node in _node.ChildNodes)
                {
                    string nodeName = node.Name;
                    switch (nodeName)
                    {
                        case "name":
                            extFunc.name = node.InnerText;
                            break;
                        case "externalName":
                            extFunc.externalName = node.InnerText;
                            break;
                        case "kind":
                            extFunc.kind = Convert.ToInt32(node.InnerText);
                            break;
                        case "help":
                            extFunc.help = node.InnerText;
                            break;
                        case "returnType":
                            extFunc.returnType = Convert.ToInt32(node.InnerText);
                            break;
                        case "argCount":
                            extFunc.argCount = Convert.ToInt32(node.InnerText);
                            break;
                        case "args":
                            // The .//arg path picks up arg elements at any depth below args, in
                            // document order, and parses each as an integer.
                            foreach (XmlNode cnode in node.SelectNodes(".//arg"))
                            {
                                extFunc.args.Add(Convert.ToInt32(cnode.InnerText));
                            }

                            break;
                        default:
                            // Unknown children are passed to LogUnknownNode, tagged with this
                            // reader's name.
                            GMXHelper.LogUnknownNode("GMExtensionFile.Function", node);
                            break;
                    }
                }
                return extFunc;
            }
        }

        public class Constant
        {
            public static GMExtensionConstant_Model ReadFromXmlNode(XmlNode _node)
            {
                GMExtensionConstant_Model extCon = IDE.ModelManager.CreateObject<GMExtensionConstant_Model>("GMExtensionConstant");
                foreach (XmlNode node in _node.ChildNodes)
                {
                    string nodeName = node.Name;
                    switch (nodeName)
                    {
                        case "name":
                            // The XML name element maps to constantName on the model.
                            extCon.constantName = node.InnerText;
                            break;
                        case "value":
                            extCon.value = node.InnerText;
                            break;
                        case "hidden":
                            extCon.hidden = GMXHelper.GetBoolean(node.InnerText);
                            break;
                        default:
                            GMXHelper.LogUnknownNode("GMExtensionFile.Constant", node);
                            break;
                    }
                }
                return extCon;
            }
        }

        public class ProxyFile
        {
            public static GMProxyFile_Model ReadFromXmlNode(XmlNode _node)
            {
                GMProxyFile_Model proxyFile = IDE.ModelManager.CreateObject<GMProxyFile_Model>("GMProxyFile");
                foreach (XmlNode node in _node.ChildNodes)
                {
                    string nodeName = node.Name;
                    switch (nodeName)
                    {
                        // Element names here are capitalised, Name and TargetMask, unlike the
                        // lowercase names in the other readers. proxyName is the value GMExtension
                        // later checks and copies.
                        case "Name":
                            proxyFile.proxyName = node.InnerText;
                            break;
                        case "TargetMask":
                            // TargetMask is read as a 64-bit integer, like the CopyToMask values.
                            proxyFile.TargetMask = Convert.ToInt64(node.InnerText);
                            break;
                        default:
                            GMXHelper.LogUnknownNode("GMExtensionFile.ProxyFile", node);
                            break;
                    }
                }
                return proxyFile;
            }
        }
    }
}
