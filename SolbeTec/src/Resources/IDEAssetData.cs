/*
 * Keeps the editor-facing details for one resource type: display names, icon, editor commands and
 * sort position, plus a link to that type's serialisation metadata. Each instance is attached to a
 * ResourceMetaData as user data. The static lookups read that attachment either by type name or by
 * generic type. If nothing is attached, they return one shared default instance. The type and
 * typeName properties read through metaData, so they are null until metadata is set.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
    public class IDEAssetData
    {
        public string? localisedName { get; internal set; }
        public string singularName { get; set; }

        public string CreationHotkeyName { get; set; }
        /// <summary>
        /// Built once when the type is initialised, and handed to every caller whose lookup finds
        /// nothing.
        /// </summary>
        private static IDEAssetData DefaultAssetData = new IDEAssetData();

        public string defaultEditorCommand { get; internal set; }
        public List<string> additionalEditorCommands { get; internal set; } = new List<string>();
        public string iconPath { get; internal set; }
        public string? fontIcon { get; internal set; }
        /// <summary>
        /// Resources without metadata count as not primary.
        /// </summary>
        public bool isPrimary => metaData?.isPrimary ?? false;

        public ResourceMetaData metaData { get; internal set; }
        /// <summary>
        /// Both read through metaData, so they yield null for the parameterless default, where
        /// metaData is null.
        /// </summary>
        public Type? type => ((SerialiseMetaData?)metaData)?.type;
        public string? typeName => ((SerialiseMetaData?)metaData)?.name;
        public int sortOrder { get; set; }

        public IDEAssetData()
        {
            defaultEditorCommand = string.Empty;
            iconPath = "ResourceIcons/icon_default.png";
            localisedName = "RT_Unknown";
            singularName = "RT_Unknown";

            fontIcon = null;
            metaData = null;
            // int.MaxValue places unknown types last in any sort by this value.
            sortOrder = int.MaxValue;
        }

        /// <summary>
        /// singularName and CreationHotkeyName are not assigned here, so they stay null until set.
        /// A null _iconPath becomes the default icon path.
        /// </summary>
        public IDEAssetData(ResourceMetaData _metaData, string _localisedName, string? _fontIcon, string _defaultEditorCommand, string? _iconPath = null, int _sortOrder = int.MaxValue)
        {
            metaData = _metaData;
            localisedName = _localisedName;
            fontIcon = _fontIcon;
            defaultEditorCommand = _defaultEditorCommand;
            iconPath = _iconPath ?? "ResourceIcons/icon_default.png";
            sortOrder = _sortOrder;
        }

        /// <summary>
        /// Adding the same command twice still leaves only one entry.
        /// </summary>
        public void AddAdditionalEditorCommand(string _command)
        {
            if (!additionalEditorCommands.Contains(_command))
                additionalEditorCommands.Add(_command);
        }

        /// <summary>
        /// Unknown types get a shared default whose values must not be changed.
        /// </summary>
        public static IDEAssetData GetData(string _resourceType)
        {
            // Falls back to the default when the name has no metadata, when that metadata is not a
            // ResourceMetaData, or when it has no IDEAssetData attached.
            return (SerialiseInfo.GetMetaData(_resourceType) is ResourceMetaData _resourceMetaData ? _resourceMetaData.GetUserData<IDEAssetData>() : null) ?? DefaultAssetData;
        }

        public static IDEAssetData GetData<T>()
        {
            // Also falls back to the default when the metadata has no IDEAssetData attached.
            return (SerialiseInfo.GetMetaData<T>() as ResourceMetaData)?.GetUserData<IDEAssetData>() ?? DefaultAssetData;
        }
    }
}
