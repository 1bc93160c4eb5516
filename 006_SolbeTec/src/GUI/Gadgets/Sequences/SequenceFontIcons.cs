/*
 * Registers a fixed table of icon names against integer glyph values in the shared
 * IconTTF.Indirection lookup, so other code can ask for an icon by name instead of by number.
 * Everything happens in the single Init method, which adds one entry per line and reads nothing
 * back, so these names are only added when Init runs. The table falls into Canvas/canvas entries
 * and entries prefixed ds_, and every value lies between 0xE900 and 0xE94D.
 */
using SolbeTec.Core.Utils;

using Graphics;

namespace SolbeTec.GUI.Gadgets.Sequences
{
  /// <summary>
  /// Static with no state of its own; the only thing it changes is the Indirection table held by
  /// IconTTF.
  /// </summary>
  internal static class SequenceFontIcons
  {
    /// <summary>
    /// Each call adds every entry below again, so what a second call does depends on how
    /// Indirection.Add treats a name that is already present.
    /// </summary>
    public static void Init()
    {
      // Canvas entries, listed out of numeric order; none of their values is used by any other
      // name in this method.
      IconTTF.Indirection.Add( "Canvas_icon_events",            0xE947 );
      IconTTF.Indirection.Add( "Canvas_icon_quick_add",         0xE94C );
      IconTTF.Indirection.Add( "Canvas_icon_edit",              0xE946 );
      IconTTF.Indirection.Add( "Canvas_icon_delete",            0xE945 );
      IconTTF.Indirection.Add( "Canvas_icon_target",            0xE94D );
      IconTTF.Indirection.Add( "Canvas_icon_pickwhip",          0xE94B );
      IconTTF.Indirection.Add( "Canvas_icon_notification",      0xE94A );
      IconTTF.Indirection.Add( "Canvas_icon_arrange_up",        0xE944 );
      IconTTF.Indirection.Add( "Canvas_icon_arrange_down",      0xE942 );
      // These two names leave out the icon_ part their neighbours use, so a lookup must use them
      // exactly as written here.
      IconTTF.Indirection.Add( "Canvas_arrange_bottom",         0xE941 );
      IconTTF.Indirection.Add( "Canvas_arrange_top",            0xE943 );
      IconTTF.Indirection.Add( "Canvas_icon_multi_select",      0xE949 );

      // The canvas tool entries take 0xE900 to 0xE904, and each of those values is also given to a
      // ds_ name further down, so one number can sit behind more than one name.
      IconTTF.Indirection.Add( "canvas_tool_scale",             0xE900 );
      IconTTF.Indirection.Add( "canvas_tool_move",              0xE901 );
      IconTTF.Indirection.Add( "canvas_tool_origin",            0xE902 );
      IconTTF.Indirection.Add( "canvas_tool_rotate",            0xE903 );
      IconTTF.Indirection.Add( "canvas_tool_wrench",            0xE904 );

      // The main ds_ block is not sorted by value; to see whether a value is free, search the
      // whole method rather than the neighbouring lines.
      IconTTF.Indirection.Add( "ds_code_terminal",              0xE90F );
      IconTTF.Indirection.Add( "ds_exclamation_mark",           0xE914 );
      IconTTF.Indirection.Add( "ds_anim_curves",                0xE912 );
      IconTTF.Indirection.Add( "ds_events",                     0xE913 );
      IconTTF.Indirection.Add( "ds_add_label",                  0xE93A );
      IconTTF.Indirection.Add( "ds_beginning",                  0xE93B );
      IconTTF.Indirection.Add( "ds_end",                        0xE93C );
      IconTTF.Indirection.Add( "ds_fastfwd",                    0xE93D );
      IconTTF.Indirection.Add( "ds_key_loop",                   0xE93E );
      IconTTF.Indirection.Add( "ds_key_menu",                   0xE93F );
      IconTTF.Indirection.Add( "ds_keyframe_add",               0xE940 );
      IconTTF.Indirection.Add( "ds_keyframe_auto",              0xE91F );
      IconTTF.Indirection.Add( "ds_keyframe_delete",            0xE920 );
      IconTTF.Indirection.Add( "ds_keyframe_indicator",         0xE921 );
      IconTTF.Indirection.Add( "ds_keyframe_indicator_line",    0xE922 );
      IconTTF.Indirection.Add( "ds_keyframe_split",             0xE923 );
      IconTTF.Indirection.Add( "ds_label",                      0xE924 );
      IconTTF.Indirection.Add( "ds_loop",                       0xE925 );
      IconTTF.Indirection.Add( "ds_menu",                       0xE926 );
      IconTTF.Indirection.Add( "ds_pingpong",                   0xE927 );
      IconTTF.Indirection.Add( "ds_play",                       0xE929 );
      IconTTF.Indirection.Add( "ds_rewind",                     0xE92A );
      IconTTF.Indirection.Add( "ds_trackpanel_addtrack",        0xE92B );
      IconTTF.Indirection.Add( "ds_trackpanel_collapse",        0xE92C );
      IconTTF.Indirection.Add( "ds_trackpanel_copytrack",       0xE92E );
      IconTTF.Indirection.Add( "ds_trackpanel_deletetrack",     0xE936 );
      IconTTF.Indirection.Add( "ds_trackpanel_event",           0xE92F );
      IconTTF.Indirection.Add( "ds_trackpanel_expand",          0xE930 );
      IconTTF.Indirection.Add( "ds_trackpanel_isolate",         0xE931 );
      // Takes 0xE905, far from ds_trackpanel_isolate's 0xE931, so related names do not imply
      // neighbouring values.
      IconTTF.Indirection.Add( "ds_trackpanel_isolated",        0xE905 );
      IconTTF.Indirection.Add( "ds_trackpanel_lock",            0xE932 );
      IconTTF.Indirection.Add( "ds_trackpanel_newgroup",        0xE933 );
      IconTTF.Indirection.Add( "ds_trackpanel_nextkey",         0xE934 );
      IconTTF.Indirection.Add( "ds_trackpanel_prevkey",         0xE935 );
      IconTTF.Indirection.Add( "ds_trackpanel_search",          0xE928 );
      IconTTF.Indirection.Add( "ds_trackpanel_tagmenu",         0xE937 );
      IconTTF.Indirection.Add( "ds_trackpanel_visible",         0xE938 );
      IconTTF.Indirection.Add( "ds_tracktag_arrow",             0xE939 );
      // These four reuse 0xE902, 0xE901, 0xE903 and 0xE904, the same values as the canvas tool
      // entries.
      IconTTF.Indirection.Add( "ds_trackpanel_blank",           0xE902 );
      IconTTF.Indirection.Add( "ds_timeline_blank",             0xE901 );
      IconTTF.Indirection.Add( "ds_pause",                      0xE903 );
      IconTTF.Indirection.Add( "ds_stop",                       0xE904 );

      // 0xE916 is given here and again to ds_snap_left below.
      IconTTF.Indirection.Add( "ds_deletetrack",                0xE916 );

      // Track panel property entries filling the low values from 0xE906 upward, apart from
      // collapse_all at 0xE92D and clippingmask at 0xE900, which canvas_tool_scale also holds.
      IconTTF.Indirection.Add( "ds_trackpanel_degrees",         0xE906 );
      IconTTF.Indirection.Add( "ds_trackpanel_link",            0xE907 );
      IconTTF.Indirection.Add( "ds_trackpanel_rotate",          0xE908 );
      IconTTF.Indirection.Add( "ds_trackpanel_expand_all",      0xE90E );
      IconTTF.Indirection.Add( "ds_trackpanel_collapse_all",    0xE92D );
      IconTTF.Indirection.Add( "ds_trackpanel_clippingmask",    0xE900 );
      IconTTF.Indirection.Add( "ds_trackpanel_pitch",           0xE90D );
      IconTTF.Indirection.Add( "ds_trackpanel_origin",          0xE90C );
      IconTTF.Indirection.Add( "ds_trackpanel_speed",           0xE90B );
      IconTTF.Indirection.Add( "ds_trackpanel_volume",          0xE90A );
      IconTTF.Indirection.Add( "ds_trackpanel_index",           0xE909 );
      IconTTF.Indirection.Add( "ds_trackpanel_multiresource",   0xE910 );
      IconTTF.Indirection.Add( "ds_trackpanel_add_param",       0xE911 );

      // This block runs from 0xE915 to 0xE91C in order, one value apiece apart from 0xE916, which
      // ds_deletetrack also holds.
      IconTTF.Indirection.Add( "ds_snap_right",                 0xE915 );
      IconTTF.Indirection.Add( "ds_snap_left",                  0xE916 );
      IconTTF.Indirection.Add( "ds_pop_out",                    0xE917 );
      IconTTF.Indirection.Add( "ds_snap_top",                   0xE918 );
      IconTTF.Indirection.Add( "ds_snap_bottom",                0xE919 );
      IconTTF.Indirection.Add( "ds_embed_curve",                0xE91A );
      IconTTF.Indirection.Add( "ds_shared_curve",               0xE91B );
      IconTTF.Indirection.Add( "ds_convertkeys",                0xE91C );
    }
  }
}
