/*
 * Describes one named hotkey as read from or written to JSON with System.Text.Json. It holds a
 * name, an optional description and localisation, an unlisted flag, a location path of strings,
 * and a list of combos. Each combo holds an optional modifier string and its key strings. The JSON
 * property names come from the shared JsonPropertyNames constants, which the nested HotkeyCombo
 * uses too.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolbeTec.KeyboardShortcuts.Serialization;

public class HotkeyData{
    [JsonPropertyName(JsonPropertyNames.Name)]
    public string Name {get; init;}
    [JsonPropertyName(JsonPropertyNames.Description)]
    public string? Description {get; init;}
    [JsonPropertyName(JsonPropertyNames.IsUnlisted)]
    public bool IsUnlisted {get; init;} = false;
    [JsonPropertyName(JsonPropertyNames.Localisation)]
    public string? Localisation {get; init;}
    [JsonPropertyName(JsonPropertyNames.Location)]
    public IReadOnlyList<string> Location {get;init;} = new List<string>();
    [JsonPropertyName(JsonPropertyNames.Combo)]
    public IReadOnlyList<HotkeyCombo> Combo {get; init;} = new List<HotkeyCombo>();
    
    public class JsonPropertyNames{
        public const string Name = "Name";
        public const string Description = "Description";
        public const string Location = "Location";
        public const string Combo = "Combo";
        public const string IsUnlisted = "IsUnlisted";
        public const string Localisation = "Localisation";
        
        #region Subclasses
        public const string Modifier = "Modifier";
        public const string Keys = "Keys";
        #endregion
    }
    
    
    public class HotkeyCombo{
        [JsonPropertyName(JsonPropertyNames.Modifier)]
        public string? Modifier {get;init;}
        [JsonPropertyName(JsonPropertyNames.Keys)]
        public IReadOnlyList<string> Keys {get; init;}
        
        public HotkeyCombo(IReadOnlyList<string> keys){
            Keys = keys;
        }
        
    }
    
    
    /// <summary>
    /// The parameter name matches the Name property, which lets System.Text.Json bind it when
    /// deserializing through this constructor.
    /// </summary>
    public HotkeyData(string name){
        Name = name;
    }
    
}
