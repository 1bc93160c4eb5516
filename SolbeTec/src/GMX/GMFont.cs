/*
 * Imports a font resource from its ".font.gmx" document into a new font model, reading the global
 * properties, texture groups, ranges, glyphs and kerning pairs from the XML. The model is
 * registered with the resource manager before parsing so that its id can place the TrueType and
 * bitmap copies. After parsing, the TrueType file is copied only when includeTTF is set. The
 * bitmap is then either marked for regeneration from an installed font with a matching style, or
 * taken from the exported PNG, with a conversion-log entry in each case.
 */
using System.IO;
using SolbeTec;
using SolbeTec.FileAPI;
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using System.Xml;
using SolbeTec.Graphics;
using SolbeTec.MVCFormat;
using SolbeTec.MVC;
using Core.CoreOS.FileAPI;


namespace SolbeTec.GMX
{
    /// <summary>
    /// A class to represent a resource in a .gmx project file.
    /// </summary>
    internal sealed class GMFont : GMXResource
    {
        internal override string GetResFileExt()
        {
            return ".font.gmx";
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            GMFont_Model font = IDE.ModelManager.CreateObject<GMFont_Model>("GMFont");
            font.name = ValidateResourceName(Name);
            font.ranges = new List<ipoint>();
            font.glyphs = new Dictionary<int, GMGlyph_Model>();
            font.kerningPairs = new List<GMKerningPair_Model>();

            // Registered before the document is read, so font.id is already set when
            // GetFontBitmapPath is called in copyTTF and in the bitmap copy at the end.
            ResourceManager.ResourceImported(font, ResourceTreePath, ResourceIndex);

            string imageFile = null;
            string ttfName = "";

            // Kept as a delegate and run after the loop, because includeTTF and TTFName may appear
            // in either order in the document. The file is copied next to the font bitmap under
            // its own file name, and TTFName is stored with the project directory collapsed to a
            // macro. An empty or missing source file copies nothing and leaves TTFName unset.
            Action copyTTF = delegate
            {
                if (!string.IsNullOrEmpty(ttfName))
                {
                    if (FileSystem.FileExists(ttfName).wait() == FileError.OK)
                    {
                        string ttf = ttfName;

                        font.TTFName = MacroExpansion.Collapse("project_dir", RalvoVel.Combine(RalvoVel.GetDirectoryName(ResourceManager.GetFontBitmapPath(font.id, null, false)), RalvoVel.GetFileName(ttf)));
                        string ttfDir = RalvoVel.GetDirectoryName(font.TTFName);
                        if (FileSystem.DirectoryExists(ttfDir).wait() != FileError.OK)
                        {
                            FileSystem.CreateDirectory(ttfDir).wait();
                        }

                        FileSystem.CopyFile(ttf, font.TTFName).wait();
                    }
                }
            };

            // Texture group children are named as this prefix plus an index, so stripping its
            // length leaves the number. For example, "texgroup2" gives Substring(8), which is "2".
            int textureGroupsLen = "texgroup".Length;

            //load the global data
            foreach (XmlNode node in _doc.SelectNodes("/font/*"))
            {
                string propName = node.Name;
                switch (propName)
                {
                    case "name":
                        font.fontName = node.InnerText;
                        break;
                    case "size":
                        font.size = Convert.ToInt32(node.InnerText);
                        break;
                    case "bold":
                        font.bold = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "italic":
                        font.italic = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "charset":
                        font.charset = Convert.ToInt32(node.InnerText);
                        break;
                    case "aa":
                        {
                            int aa = Convert.ToInt32(node.InnerText);
                            // Only 0 gives Mono. Any other value, such as 1 or 2, maps to Normal.
                            font.AntiAlias = aa == 0 ? eAntiAliasMode.Mono : eAntiAliasMode.Normal;
                        }
                        break;
                    case "includeTTF":
                        font.includeTTF = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "image":
                        // The node's text is not used. The PNG is always looked for beside the
                        // resource file, as ResourceFileName plus ".png" under the GMX folder.
                        imageFile = RalvoVel.Combine(_gmx.m_GMXPath, ResourceFileName + ".png");
                        break;
                    case "texgroups":
                        {
                            var groups = new List<int>();

                            // Pre-filled with zeros so each entry can be assigned by its index in
                            // any order. With three children the slots are 0 to 2, and an index at
                            // or beyond the child count throws.
                            for (int i = 0; i < node.ChildNodes.Count; ++i)
                            {
                                groups.Add(0);
                            }

                            foreach (XmlNode fontNode in node.ChildNodes)
                            {
                                int index = Convert.ToInt32(fontNode.Name.Substring(textureGroupsLen));

                                groups[index] = Convert.ToInt32(fontNode.InnerText);
                            }

                            if (groups.Count > 0)
                            {
                                // The patch is deferred until the project has loaded. The handler
                                // removes itself the first time it runs, so each imported font
                                // patches only once.
                                IDE.OnProjectLoaded += delegate()
                                {
                                    IDE.OnProjectLoaded.RemoveThis(); // make this a one shot per gmx

                                    font.PatchProperty("textureGroups", groups);
                                };
                            }
                        }
                        break;
                    case "ranges":
                        {
                            foreach (XmlNode fontNode in node.ChildNodes)
                            {
                                // Each range is "start,end", so "32,127" becomes ipoint(32, 127).
                                // A value with no comma throws at segs[1], and a non-numeric part
                                // throws in Convert.ToInt32.
                                string[] segs = fontNode.InnerText.Split(',');
                                var start = Convert.ToInt32(segs[0]);
                                var end = Convert.ToInt32(segs[1]);
                                font.ranges.Add(new ipoint(start, end));
                            }
                        }
                        break;
                    case "glyphs":
                        {
                            foreach (XmlNode fontNode in node.SelectNodes("glyph"))
                            {
                                GMGlyph_Model glyph = IDE.ModelManager.CreateObject<GMGlyph_Model>("GMGlyph");
                                glyph.character = Convert.ToInt32(fontNode.Attributes["character"].Value);
                                glyph.x = Convert.ToInt32(fontNode.Attributes["x"].Value);
                                glyph.y = Convert.ToInt32(fontNode.Attributes["y"].Value);
                                glyph.w = Convert.ToInt32(fontNode.Attributes["w"].Value);
                                glyph.h = Convert.ToInt32(fontNode.Attributes["h"].Value);
                                glyph.shift = Convert.ToInt32(fontNode.Attributes["shift"].Value);
                                glyph.offset = Convert.ToInt32(fontNode.Attributes["offset"].Value);
                                // Keyed by character code, so a second glyph for the same
                                // character throws.
                                font.glyphs.Add(glyph.character, glyph);
                            }
                        }
                        break;
                    case "kerningPairs":
                        {
                            foreach (XmlNode fontNode in node.SelectNodes("pair"))
                            {
                                GMKerningPair_Model pair = IDE.ModelManager.CreateObject<GMKerningPair_Model>("GMKerningPair");
                                pair.first = Convert.ToInt32(fontNode.Attributes["first"].Value);
                                pair.second = Convert.ToInt32(fontNode.Attributes["second"].Value);
                                pair.amount = Convert.ToInt32(fontNode.Attributes["amount"].Value);
                                font.kerningPairs.Add(pair);
                            }
                        }
                        break;
                    case "TTFName":
                        ttfName = node.InnerText;
                        break;
                    case "renderhq":
                        //we do not support this.
                        break;
                    default:
                        break;
                }
            }

            if (font.includeTTF)
            {
                copyTTF.Invoke();
            }



            //regenerate bitmap
            bool doRegen = true;
            bool failedOnParams = false;
            // Three outcomes are possible. An installed font with the needed bold or italic style
            // is marked for regeneration and doRegen is cleared. An installed font lacking that
            // style sets failedOnParams. A font that is not installed leaves both flags at their
            // start values.
            if (FontManager.IsFontAvailable(font.fontName))
            {
                string styleName;
                if (!FontManager.TryGetFontStyleName(font.fontName, font.bold, font.italic, out styleName))
                {
                    doRegen = true;
                    failedOnParams = true;
                }
                else
                {
                    doRegen = false;
                    font.regenerateBitmap = true;
                    font.styleName = styleName;

                    GMXFile.WriteLocalisedConversionLog("ConversionLog_FontRegenerated", font.name, font.fontName, font.styleName);
                }
            }

            //recreate texture using bitmap
            font.Throw_OnChange("ranges");
            // The collections, including ranges just before, were filled in place after being
            // assigned, so their change notifications are raised explicitly here.
            font.Throw_OnChange("glyphs");
            font.Throw_OnChange("kerningPairs");

            if (doRegen)
            {
                // The exported PNG is copied into the bitmap path, and regenerateBitmap is set
                // false, the opposite of the installed-font branch. The log entry then tells a
                // missing style apart from a missing font.
                string destImage = ResourceManager.GetFontBitmapPath(font.id);
                FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(destImage)).wait();

                FileSystem.CopyFile(imageFile, destImage).wait();
                font.regenerateBitmap = false;

                if (failedOnParams)
                {
                    GMXFile.WriteLocalisedConversionLog("ConversionLog_FontStyleMissing", font.name, font.fontName);
                }
                else
                {
                    GMXFile.WriteLocalisedConversionLog("ConversionLog_FontMissing", font.name, font.fontName);
                }
            }

        }
    }
}
