/*
 * Holds data-contract types for signed lists of marketplace demos and tutorials, and for tutorial
 * package metadata. TutorialInfo converts between a semicolon-separated project-type string and
 * eNewProjectFlags, and builds tutorial folder paths that start with a literal user-directory
 * token.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.User.Marketplace
{
//###################################################################################################################

[DataContract]
internal sealed class DemosListData
{
    /// <summary>
    /// No DataMember name is given, so the serialized keys here and below are the property names
    /// exactly as written.
    /// </summary>
    [DataMember]
    public List<MarketplaceExtension> demos { get; set; }

    [DataMember]
    public string signature { get; set; }

    [DataMember]
    public string public_key { get; set; }
}

//###################################################################################################################

[DataContract]
internal sealed class TutorialsListData
{
    [DataMember]
    public List<MarketplaceExtension> tutorials { get; set; }

    [DataMember]
    public string signature { get; set; }

    [DataMember]
    public string public_key { get; set; }
}

//###################################################################################################################
    
[DataContract]
public class TutorialPackageData
{
    //*******************************************************************************************************************
    
    public eTutorialState State { get; set; }

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string StartPage { get; set; }

    [DataMember]
    public string VideoPage { get; set; }

    [DataMember]
    public string VideoLink { get; set; }

    /// <summary>
    /// Has no DataMember attribute, so it is not part of the serialized package data.
    /// </summary>
    public string RootFolder { get; set;}

    [DataMember]
    public string PackageId { get; set; }

    [DataMember]
    public string Version { get; set; }
    
    [DataMember]
    public string ProjectType { get; set; }
    
    //*******************************************************************************************************************

    public TutorialPackageData()
    {
        // Defaults for a package created in code; VideoLink starts empty rather than null.
        this.Name = "Tutorial1";
        this.StartPage = "page01.html";
        this.VideoPage = "video.html";
        this.VideoLink = string.Empty;
    }
}

//###################################################################################################################
    
public static class TutorialInfo
{
    public const string TUTORIAL_JSON_FILE = "tutorial.json";
    public const string TUTORIAL_CATEGORY = "Tutorials";
    public const string kTutorialContentFolder = "TutorialContent";
    public const string kTutorialResourcesFolder = "TutorialResources";
    public const string kStyleFilename = "style.css";
    public const string kDefaultStyleFilename = "default_style.css";
    public const string kProjTypeDND = "DND";
    public const string kProjTypeJavascript = "Javascript";

    //*******************************************************************************************************************

    public static eNewProjectFlags GetNewProjectType(string _projectTypeName)
    {
        // Starts from GameMakerLanguage. A "Javascript" token replaces that with JavaScript, and a
        // "DND" token ORs in DragAndDrop; tokens must match exactly, case included. For example,
        // "DND;Javascript;" gives JavaScript | DragAndDrop, "DND" gives GameMakerLanguage |
        // DragAndDrop, and null or empty gives GameMakerLanguage. The empty token left by a
        // trailing ';' is ignored.
        eNewProjectFlags result = eNewProjectFlags.GameMakerLanguage;

        if ( !string.IsNullOrEmpty(_projectTypeName) )
        {
            List<string> projTypes = new List<string>( _projectTypeName.Split(';') );

            if ( projTypes.Contains(kProjTypeJavascript) )
            {
                result = eNewProjectFlags.JavaScript;
            }

            if ( projTypes.Contains(kProjTypeDND) )
            {
                result |= eNewProjectFlags.DragAndDrop;
            }            
        }

        return result;
    }

    //*******************************************************************************************************************

    public static string GetProjectTypeString(SolbeTec.MVCFormat.GMProject_Controller proj)
    {
        // Writes the format that GetNewProjectType reads, with each token ending in ';'. A project
        // with both flags gives "DND;Javascript;", and one with neither gives an empty string.
        string result = string.Empty;

        if ( proj.IsDnDProject )
        {
            result += "DND;";
        }

        if ( proj.option_ecma )
        {
            result += "Javascript;";
        }

        return result;
    }

    //*******************************************************************************************************************

    public const string DEMO_CATEGORY = "Demos";

    //*******************************************************************************************************************

    public static string GetTutorialsDirectory()
    {
        // The "${user_directory}" token is kept literally in the path, for RalvoVel to handle.
        string tutorialDirPath = RalvoVel.Combine(
                                        "${user_directory}", 
                                        "Marketplace", 
                                        TUTORIAL_CATEGORY
                                        );

        // The path is built from the token, then Marketplace, then the TUTORIAL_CATEGORY folder.
        return tutorialDirPath;
    }

    //*******************************************************************************************************************

    public static string GetInstallDirectory(string _packageId)
    {
        // Each package is installed in a folder named by its package id under the tutorials path,
        // which still carries the unresolved token.
        return RalvoVel.Combine( GetTutorialsDirectory(), _packageId ); 
    }
}

} // end namespace SolbeTec.User.Marketplace
