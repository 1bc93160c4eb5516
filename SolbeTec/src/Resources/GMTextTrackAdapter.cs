/*
 * Provides sequence editor support for a text track whose keyframes hold AssetTextKeyframe values.
 * InitAssetTrack gives a new track a unique numbered name among the sequence's resource tracks and
 * seeds its first keyframe with the default text from preferences. The first keyframe's Id is the
 * default resource, which is expected to be a GMFont. AllowAddParameter uses that font to hide
 * SDF-only parameters when the font does not use SDFs. The preview icon is always the GMFont asset
 * type's icon.
 */
namespace SolbeTec.Resources;

using System;
using System.Collections.Generic;
using System.Linq;
using GUI.Gadgets.Sequences.Dope_Sheet;
using Core.Utils;
using GUI.Gadgets.Sequences;
using GUI.Gadgets.Sequences.Canvas;
using Sequences;
using Sequences.Extensions;
using Sequences.Extensions.ResourceTracks;
using SolbeTec.Core.Utils.Preferences;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;


public class GMTextTrackAdapter : GMResourceTrackAdapter
{
  private GMTextTrack TextTrack { get => this.Resource as GMTextTrack; }
  
  public override bool hasCanvasElement
  {
    get { return true; }
  }

  public override bool isCanvasElementActive
  {
    get { return true; }
  }

  public override void InitAssetTrack(GMSequence _sequence)
  {
    GMTextTrack txttrack = this.TextTrack;
    // Names are collected once before the loop, so the new name is unique only against the tracks
    // that existed at that moment.
    var trackNames = _sequence.adapter<GMSequenceAdapter>().GetAllResourceTracks().Select(_rt => _rt.name).ToList();
    int trackNum = 1;
    string pref = Language.GetString("Track_TextTrackDefault");
    string trackName = string.Format("{0} {1}", pref, trackNum.ToString());
    // Numbers count up from 1 until one is free: with prefix P and existing "P 1" and "P 2" the
    // name is "P 3", while if only "P 2" exists the name is "P 1".
    while (trackNames.Contains(trackName))
    {
      trackName = string.Format("{0} {1}", pref, (++trackNum).ToString());
    }

    txttrack.name = trackName;
    
    IReadOnlyList<IKeyframe> frames = txttrack?.keyframes?.GetKeyframes();
    AssetTextKeyframe txtKey = null;
    if (frames != null && frames.Count > 0)
    {
      // Only the first keyframe gets the default text; any later keyframes are left as they are.
      txtKey = frames[0].First() as AssetTextKeyframe;
    }
    if (txtKey != null)
    {
      // An unset preference gives an empty string, so the text is never set to null here.
      string txt = PreferencesManager.Get<string>("machine.Sequences.TextTrackDefaultText") ?? String.Empty;
      txtKey.Text = txt;
    }
  }

  public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
  {
    return new CanvasText(canvas, this.TextTrack, keyframe as Keyframe<AssetTextKeyframe>, this.getParentSequence());
  }

  public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
  {
    return new SequenceDopeSheetKey(dopesheet, this.TextTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
    {
      StyleName = "dope_sheet_key_graphic",
      InheritTrackColour = true
    };
  }

  public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
  {
    return new DopeSheetTrack(_trackPanel, _model) {
      StyleName = "dope_sheet_track_graphic"
    };
  }

  public override SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
  {
    return new SequenceDopeSheetHierarchyItem(_track, _dopesheet) {
      StyleName = "sequence_dope_sheet_hierarchy_item_resource"
    };
  }

  public override Type getSupportedKeyframeType()
  {
    return typeof(AssetTextKeyframe);
  }

  public override IKeyframeStore getKeyframeStore()
  {
    return this.TextTrack.keyframes;
  }

  public override IKeyframeStore createEmptyKeyframeStore()
  {
    return new KeyframeStore<AssetTextKeyframe>();
  }

  public override void setKeyframeStore(IKeyframeStore _store)
  {
    // A store of any other keyframe type becomes null through the as-cast, and TrackAsset then
    // follows the new first keyframe's font.
    this.TextTrack.keyframes = _store as KeyframeStore<AssetTextKeyframe>;
    this.TrackAsset = this.getDefaultResource();
  }

  public override IKeyframeValueDialog getKeyframeValueDialog()
  {
    return null;
  }

  public override string getPreviewIcon()
  {
    IDEAssetData fontData = IDEAssetData.GetData<GMFont>();
    if (fontData != null)
    {
      return fontData.fontIcon ?? fontData.iconPath;
    }
    return null;
  }

  public override ResourceBase getDefaultResource()
  {
    GMTextTrack textTrack = this.TextTrack;
    if (textTrack.keyframes == null || textTrack.keyframes.GetKeyframes().Count == 0)
    {
      return null;
    }
    // The conditional access gives null when the first keyframe's value is not a text keyframe.
    return (textTrack.keyframes.GetKeyframes()[0].First() as AssetTextKeyframe)?.Id;
  }

    
  public override bool AllowAddParameter(SequenceParameter _sp)
  {
    // A default resource that is missing or not a GMFont is treated like a font without SDF, so
    // SDF parameters are refused.
    GMFont font = getDefaultResource() as GMFont;
    // if the font doesn't use SDFs, don't allow SDF sequence properties to be added
    if (font == null || !font.usesSDF)
    {
      // This range check relies on enum declaration order, so every built-in track value declared
      // between TextCaretChar and TextMeshShearY is refused too.
      if (_sp.BuiltInTrackType >= eBuiltinTrack.TextCaretChar && _sp.BuiltInTrackType <= eBuiltinTrack.TextMeshShearY)
      {
        return false;
      }
      else if (_sp.SeparatorName == "Category_SDFEffects")
      {
        return false;
      }
    }
    // A font with SDF enabled allows every parameter, as does any parameter outside the range and
    // separator above.
    return true;
  }
  
  public GMTextTrackAdapter(ResourceBase _res) : base(_res)
  {
  }
}
