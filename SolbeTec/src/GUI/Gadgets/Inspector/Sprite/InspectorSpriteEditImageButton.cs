using System;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils.Preferences;


namespace SolbeTec.GUI.Gadgets.Inspector.Sprite
{
  /// <summary>
  /// Toggle button that is deactivated unless the watched sprite's type has an editor: bitmaps
  /// always do, the others only when a path is set for them.
  /// </summary>
  public class InspectorSpriteEditImageButton : InspectorExtButton
  {
    /// <summary>
    /// The sprite resource we're watching.
    /// </summary>
    private GMSprite m_sprite;
    private GMSprite SpriteRes
    {
      get { return m_sprite; }
      set
      {
        // Re-assigning the same sprite is skipped so the "type" watch is not added twice.
        if (value == m_sprite) return;

        // The watch on the old sprite is dropped before switching, so its type changes no longer
        // reach this button.
        if (m_sprite != null)
          m_sprite.StopWatchingForChange(OnSpriteTypeChanged, "type");

        m_sprite = value;

        if (m_sprite != null)
          m_sprite.StartWatchingForChange(OnSpriteTypeChanged, "type");
      }
    }


    /// <summary>
    /// Handles when the sprite resource changes.
    /// </summary>
    /// <param name="_sender"></param>
    /// <param name="_property"></param>
    private void OnSpriteTypeChanged(object _sender, string _property)
    {
      // Runs again on every type change, because a sprite changed to a type with no editor path
      // must switch the button off.
      Deactivated = !HasEditor(SpriteRes);
    }


    /// <summary>
    /// Called by inspectables when they are set to a new value.
    /// </summary>
    /// <param name="_target"></param>
    protected override void SetTarget(object _target)
    {
      base.SetTarget(_target);

      // Targets that are not a GMSprite give null, which leaves the button deactivated.
      SpriteRes = _target as GMSprite;
      Deactivated = !HasEditor(SpriteRes);
    }


    /// <summary>
    /// Frees all referenced objects and clears it's event.  This method should
    /// only be called directly from parents as part of a destruction process.
    /// </summary>
    public override void Destroy()
    {
      // Clearing the sprite removes the "type" watch before the base teardown runs.
      SpriteRes = null;

      base.Destroy();
    }


    /// <summary>
    /// Returns whether or not there is an appropriate editor for a given image type.
    /// </summary>
    /// <param name="_sprite"></param>
    /// <returns></returns>
    private bool HasEditor(GMSprite _sprite)
    {
      if (_sprite == null) return false;

      switch (_sprite.type)
      {
        case eGMSpriteType.Bitmap: return true;
        // An empty or missing preference path counts as no editor, and the button stays
        // deactivated.
        case eGMSpriteType.SWF: return !String.IsNullOrEmpty(
                                                 PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.SWF_Editor", false));
        case eGMSpriteType.Vector: return !String.IsNullOrEmpty(
                                                 PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.SVG_Editor", false));
        case eGMSpriteType.Spine: return !String.IsNullOrEmpty(
                                                 PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Spine_Editor", false));

        default: return false;
      }
    }
  }
}
