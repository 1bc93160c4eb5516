/*
 * Constant hotkey name strings for the sprite editor. Being const, they can serve as compile-time
 * values such as switch cases or attribute arguments.
 */
namespace SolbeTec.Plugins.SpriteEditor.Hotkeys;
#nullable enable

public class HotkeyNames
{
    public const string Play           = "SpriteEditor.Play";
    public const string EditSprite     = "SpriteEditor.EditSprite";
    public const string ImportImage    = "Import Image";
    public const string ResizeSprite   = "Resize Sprite";
    public const string JumpToStart    = "SpriteEditor.JumpToStart";
    public const string JumpToEnd      = "SpriteEditor.JumpToEnd";
    public const string AddFrame       = "SpriteEditor.AddFrame";
}
