/*
 * Imports one font resource from its XML description into a new font model. The model is
 * registered with the resource manager before anything is read, so its id is available for later
 * path lookups. Fields, ranges, glyphs and kerning pairs are then copied from the child elements.
 * After parsing it may copy the referenced TTF next to the font bitmap and looks up an installed
 * style that matches the bold and italic flags. It copies the old bitmap both to a backup name and
 * to the model's bitmap path, and a machine preference together with the old image's presence
 * decides whether the bitmap is regenerated.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.MVCFormat;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Graphics;
using SolbeTec.Graphics;

namespace SolbeTec.GMX
{
    internal class GMXFont : GMXResource
    {
        internal override string GetResFileExt()
        {
            return ".font.gmx";
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            // Length of the prefix in element names such as texgroup2; it is 8, so Substring(8) of
            // "texgroup2" yields "2" as the group index.
            int texGroupFirstChar = "texgroup".Length;

            GMFont_Model font = IDE.ModelManager.CreateObject<GMFont_Model>("GMFont");
            // Stays set for the whole import and is cleared only at the very end of this method.
            font.isImporting = true;

            font.name = ValidateResourceName(Name);
            font.ranges = new List<ipoint>();
            font.glyphs = new Dictionary<int, GMGlyph_Model>();
            font.kerningPairs = new List<GMKerningPair_Model>();

            // The model is registered before any field is read; font.id, used later for the bitmap
            // and TTF paths, is read only after this call.
            ResourceManager.ResourceImported(font, ResourceTreePath, ResourceIndex);
            
            // fontImageFilename stays null unless an image element appears, and ttfName stays
            // empty without a TTFName element, which makes _IncludeTTF do nothing.
            string fontImageFilename = null;
            string ttfName = "";
            foreach (XmlNode node in _doc.SelectNodes("/font/*"))
            {
                string elementName = node.Name;
                switch (elementName)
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
                    int aa = Convert.ToInt32(node.InnerText);
                    // Zero means monochrome; any other value, for example 3, maps to normal
                    // anti-aliasing.
                    font.AntiAlias = aa == 0 ? eAntiAliasMode.Mono : eAntiAliasMode.Normal;
                    break;
                case "includeTTF":
                    font.includeTTF = GMXHelper.GetBoolean(node.InnerText);
                    break;
                case "TTFName":
                    ttfName = node.InnerText;
                    break;
                case "texgroups":
                    // The list is pre-filled with zeros up to the child count, so children can be
                    // stored by their numeric suffix in any order; a suffix N needs at least N+1
                    // children, or the indexer throws.
                    List<int> textureGroups = new List<int>();
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                        textureGroups.Add(0);

                    foreach (XmlNode texgroupNode in node.ChildNodes)
                    {
                        int intValue = System.Convert.ToInt32(texgroupNode.Name.Substring(texGroupFirstChar));
                        textureGroups[intValue] = Convert.ToInt32(texgroupNode.InnerText);
                    }

                    // We have to defer the patching of the property, as it won't find the initial value otherwise
                    if (textureGroups.Count > 0)
                    {
                        // The handler unsubscribes itself before patching, so it runs once, at the
                        // first project load after this import, with the list captured by the
                        // closure.
                        IDE.OnProjectLoaded += () => 
                        {
                            IDE.OnProjectLoaded.RemoveThis();
                            font.PatchProperty("textureGroups", textureGroups);
                        };
                    }
                    break;
                case "ranges":
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        // Each child holds "first,second", so "32,127" becomes ipoint(32, 127);
                        // text with no comma makes values[1] throw.
                        string[] values = childNode.InnerText.Split(',');
                        int first = Convert.ToInt32(values[0]);
                        int second = Convert.ToInt32(values[1]);
                        font.ranges.Add(new ipoint(first, second));
                    }
                    break;
                case "glyphs":
                    foreach (XmlNode glyphNode in node.SelectNodes("glyph"))
                    {
                        GMGlyph_Model glyph = IDE.ModelManager.CreateObject<GMGlyph_Model>("GMGlyph");
                        glyph.character = Convert.ToInt32(glyphNode.Attributes["character"].Value);
                        glyph.x = Convert.ToInt32(glyphNode.Attributes["x"].Value);
                        glyph.y = Convert.ToInt32(glyphNode.Attributes["y"].Value);
                        glyph.w = Convert.ToInt32(glyphNode.Attributes["w"].Value);
                        glyph.h = Convert.ToInt32(glyphNode.Attributes["h"].Value);
                        glyph.shift = Convert.ToInt32(glyphNode.Attributes["shift"].Value);
                        glyph.offset = Convert.ToInt32(glyphNode.Attributes["offset"].Value);
                        // Glyphs are keyed by character code, and Dictionary.Add throws if two
                        // glyph elements share one.
                        font.glyphs.Add(glyph.character, glyph);
                    }
                    break;
                case "kerningPairs":
                    foreach (XmlNode kerningPairNode in node.SelectNodes("pair"))
                    {
                        GMKerningPair_Model pair = IDE.ModelManager.CreateObject<GMKerningPair_Model>("GMKerningPair");
                        pair.first = Convert.ToInt32(kerningPairNode.Attributes["first"].Value);
                        pair.second = Convert.ToInt32(kerningPairNode.Attributes["second"].Value);
                        pair.amount = Convert.ToInt32(kerningPairNode.Attributes["amount"].Value);
                        font.kerningPairs.Add(pair);
                    }
                    break;
                case "image":
                    // Only the presence of the element matters: its text is ignored, and the path
                    // is built from the project directory and this resource's file name plus
                    // ".png".
                    fontImageFilename = RalvoVel.Combine(_gmx.m_GMXPath, ResourceFileName) + ".png";
                    break;
                }
            }

            // Copies the named TTF into the directory of the font bitmap and stores its path in
            // collapsed form with the project_dir macro; nothing is copied when the source file is
            // absent.
            void _IncludeTTF()
            {
                if (!string.IsNullOrEmpty(ttfName) && FileSystem.FileExists(ttfName).wait() == FileError.OK)
                {
                    // Set the ttf file path
                    string file = ttfName;
                    string newFile = RalvoVel.GetFileName(file);
                    font.TTFName = MacroExpansion.Collapse("project_dir", RalvoVel.Combine(RalvoVel.GetDirectoryName(ResourceManager.GetFontBitmapPath(font.id)), newFile));
                    
                    // Create font directory
                    string fontDir = RalvoVel.GetDirectoryName(font.TTFName);
                    // The target directory is created only when it is missing, before the copy
                    // that needs it.
                    if (FileSystem.DirectoryExists(fontDir).wait() != FileError.OK)
                        FileSystem.CreateDirectory(fontDir).wait();
                        
                    // Copy the ttf
                    FileSystem.CopyFile(file, font.TTFName).wait();
                }
            }

            if (font.includeTTF)
                _IncludeTTF();
 
            // This determines whether the user can opt-in _NOT_ to regenerate a font.
            bool optionToReuseGms1Font = !PreferencesManager.Get<bool>("machine.Font Editor.RegenerateFonts", false);
            bool regenerateFont = !optionToReuseGms1Font;
            
            // The style lookup runs only for an installed font; the style name stays unset when
            // the family or its bold and italic combination is not found, and each outcome is
            // written to the conversion log.
            if (FontManager.IsFontAvailable(font.fontName))
            {
                string styleName;
                if (!FontManager.TryGetFontStyleName(font.fontName, font.bold, font.italic, out styleName))
                    GMXFile.WriteLocalisedConversionLog("ConversionLog_FontStyleMissing", font.name, font.fontName);
                else
                {
                    font.styleName = styleName;
                    GMXFile.WriteLocalisedConversionLog("ConversionLog_FontConverted", font.name, font.fontName, font.styleName);
                }
            }
            else
            {
                GMXFile.WriteLocalisedConversionLog("ConversionLog_FontMissing", font.name, font.fontName);
            }

            // The three collections were filled in place rather than assigned, so their change
            // notifications are raised here explicitly.
            font.Throw_OnChange("ranges");
            font.Throw_OnChange("glyphs");
            font.Throw_OnChange("kerningPairs");

            // copy the font image and make a copy in GMS1 format for backing up
            // GMS1.4/custom/MyFont.yy.png => _GMS_MOVED/MyFont_gms1_backup.yy.png

            if (optionToReuseGms1Font)
            {
                // Marks the model to keep the imported bitmap instead of rebuilding it.
                font.maintainGms1Font = true;
            }

            string GMS2FontImageFile = ResourceManager.GetFontBitmapPath(font.id);

            // When the old image exists it is copied twice: first to a backup name derived from
            // the new bitmap path, then to the bitmap path itself once its directory exists.
            if (FileSystem.FileExists(fontImageFilename).wait() == FileError.OK)
            {
                string gms1BackupFontImage = ResourceManager.GetGMS1FontBackupFilename(GMS2FontImageFile);
                FileSystem.CopyFile(fontImageFilename, gms1BackupFontImage).wait();
                GMXFile.WriteLocalisedConversionLog("ConversionLog_FontTextureBackedUp", gms1BackupFontImage);
                FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(GMS2FontImageFile)).wait();
                FileSystem.CopyFile(fontImageFilename, GMS2FontImageFile).wait();

            } else {
                // re-gen
                // save a flag so we don't backup a non-existent image
                regenerateFont = true;
                GMXFile.WriteLocalisedConversionLog("ConversionLog_FontTextureMissing");
            }

            // A missing image forces regeneration even when reuse was chosen, since there is no
            // bitmap to keep; in that case maintainGms1Font can still be true alongside it.
            if (regenerateFont)
            {
                font.regenerateBitmap = true;
                GMXFile.WriteLocalisedConversionLog("ConversionLog_FontRegenerated");
            } else {
               
                font.regenerateBitmap = false;
            }
            font.isImporting = false;
        }
    }
}
