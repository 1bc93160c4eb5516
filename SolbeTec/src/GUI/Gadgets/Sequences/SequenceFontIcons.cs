/*
 * Registers a fixed set of icon names, each paired with a uint value, into the shared
 * IconTTF.Indirection table so other code can look the icons up by name. The method only adds
 * entries and keeps no state of its own. These names become resolvable through the table only once
 * Init has run.
 */
using Graphics;

namespace SolbeTec.GUI.Gadgets.Sequences;

public static class SequenceFontIcons
{
	/// <summary>
	/// Adds each pair with its own Add call. Within this method every name appears once, but some
	/// values are reused under more than one name, so several names can map to the same value.
	/// </summary>
	public static void Init()
	{
		// The Canvas_icon_ group uses values from 59713 to 59725, which do not overlap the
		// canvas_tool_ and ds_ values below.
		IconTTF.Indirection.Add("Canvas_icon_events", 59719u);
		IconTTF.Indirection.Add("Canvas_icon_quick_add", 59724u);
		IconTTF.Indirection.Add("Canvas_icon_edit", 59718u);
		IconTTF.Indirection.Add("Canvas_icon_delete", 59717u);
		IconTTF.Indirection.Add("Canvas_icon_target", 59725u);
		IconTTF.Indirection.Add("Canvas_icon_pickwhip", 59723u);
		IconTTF.Indirection.Add("Canvas_icon_notification", 59722u);
		IconTTF.Indirection.Add("Canvas_icon_arrange_up", 59716u);
		IconTTF.Indirection.Add("Canvas_icon_arrange_down", 59714u);
		// These two names leave out the icon_ part that the neighbouring entries carry, so lookups
		// must use exactly this spelling.
		IconTTF.Indirection.Add("Canvas_arrange_bottom", 59713u);
		IconTTF.Indirection.Add("Canvas_arrange_top", 59715u);
		IconTTF.Indirection.Add("Canvas_icon_multi_select", 59721u);
		// Under a case-sensitive comparison, the lowercase canvas_tool_ names are different
		// strings from the capitalised Canvas_ ones. Their values, 59648 to 59652, are registered
		// again below under ds_ names.
		IconTTF.Indirection.Add("canvas_tool_scale", 59648u);
		IconTTF.Indirection.Add("canvas_tool_move", 59649u);
		IconTTF.Indirection.Add("canvas_tool_origin", 59650u);
		IconTTF.Indirection.Add("canvas_tool_rotate", 59651u);
		IconTTF.Indirection.Add("canvas_tool_wrench", 59652u);
		IconTTF.Indirection.Add("ds_code_terminal", 59663u);
		IconTTF.Indirection.Add("ds_exclamation_mark", 59668u);
		IconTTF.Indirection.Add("ds_anim_curves", 59666u);
		IconTTF.Indirection.Add("ds_events", 59667u);
		IconTTF.Indirection.Add("ds_add_label", 59706u);
		IconTTF.Indirection.Add("ds_beginning", 59707u);
		IconTTF.Indirection.Add("ds_end", 59708u);
		IconTTF.Indirection.Add("ds_fastfwd", 59709u);
		IconTTF.Indirection.Add("ds_key_loop", 59710u);
		IconTTF.Indirection.Add("ds_key_menu", 59711u);
		IconTTF.Indirection.Add("ds_keyframe_add", 59712u);
		IconTTF.Indirection.Add("ds_keyframe_auto", 59679u);
		IconTTF.Indirection.Add("ds_keyframe_delete", 59680u);
		IconTTF.Indirection.Add("ds_keyframe_indicator", 59681u);
		IconTTF.Indirection.Add("ds_keyframe_indicator_line", 59682u);
		IconTTF.Indirection.Add("ds_keyframe_split", 59683u);
		IconTTF.Indirection.Add("ds_label", 59684u);
		IconTTF.Indirection.Add("ds_loop", 59685u);
		IconTTF.Indirection.Add("ds_menu", 59686u);
		IconTTF.Indirection.Add("ds_pingpong", 59687u);
		IconTTF.Indirection.Add("ds_play", 59689u);
		IconTTF.Indirection.Add("ds_rewind", 59690u);
		IconTTF.Indirection.Add("ds_trackpanel_addtrack", 59691u);
		IconTTF.Indirection.Add("ds_trackpanel_collapse", 59692u);
		IconTTF.Indirection.Add("ds_trackpanel_copytrack", 59694u);
		IconTTF.Indirection.Add("ds_trackpanel_deletetrack", 59702u);
		IconTTF.Indirection.Add("ds_trackpanel_event", 59695u);
		IconTTF.Indirection.Add("ds_trackpanel_expand", 59696u);
		IconTTF.Indirection.Add("ds_trackpanel_isolate", 59697u);
		// ds_trackpanel_isolated takes 59653, outside the range of the surrounding trackpanel
		// entries, instead of a value next to ds_trackpanel_isolate at 59697.
		IconTTF.Indirection.Add("ds_trackpanel_isolated", 59653u);
		IconTTF.Indirection.Add("ds_trackpanel_lock", 59698u);
		IconTTF.Indirection.Add("ds_trackpanel_newgroup", 59699u);
		IconTTF.Indirection.Add("ds_trackpanel_nextkey", 59700u);
		IconTTF.Indirection.Add("ds_trackpanel_prevkey", 59701u);
		IconTTF.Indirection.Add("ds_trackpanel_search", 59688u);
		IconTTF.Indirection.Add("ds_trackpanel_tagmenu", 59703u);
		IconTTF.Indirection.Add("ds_trackpanel_visible", 59704u);
		IconTTF.Indirection.Add("ds_tracktag_arrow", 59705u);
		// This entry and the three after it reuse 59650, 59649, 59651 and 59652, the values of
		// canvas_tool_origin, move, rotate and wrench, so each pair resolves to the same value.
		IconTTF.Indirection.Add("ds_trackpanel_blank", 59650u);
		IconTTF.Indirection.Add("ds_timeline_blank", 59649u);
		IconTTF.Indirection.Add("ds_pause", 59651u);
		IconTTF.Indirection.Add("ds_stop", 59652u);
		// 59670 is registered again below for ds_snap_left, so both names resolve to the same
		// value.
		IconTTF.Indirection.Add("ds_deletetrack", 59670u);
		IconTTF.Indirection.Add("ds_trackpanel_degrees", 59654u);
		IconTTF.Indirection.Add("ds_trackpanel_link", 59655u);
		IconTTF.Indirection.Add("ds_trackpanel_rotate", 59656u);
		IconTTF.Indirection.Add("ds_trackpanel_expand_all", 59662u);
		IconTTF.Indirection.Add("ds_trackpanel_collapse_all", 59693u);
		// 59648 is also the value of canvas_tool_scale.
		IconTTF.Indirection.Add("ds_trackpanel_clippingmask", 59648u);
		IconTTF.Indirection.Add("ds_trackpanel_pitch", 59661u);
		IconTTF.Indirection.Add("ds_trackpanel_origin", 59660u);
		IconTTF.Indirection.Add("ds_trackpanel_speed", 59659u);
		IconTTF.Indirection.Add("ds_trackpanel_volume", 59658u);
		IconTTF.Indirection.Add("ds_trackpanel_index", 59657u);
		IconTTF.Indirection.Add("ds_trackpanel_multiresource", 59664u);
		IconTTF.Indirection.Add("ds_trackpanel_add_param", 59665u);
		IconTTF.Indirection.Add("ds_snap_right", 59669u);
		IconTTF.Indirection.Add("ds_snap_left", 59670u);
		IconTTF.Indirection.Add("ds_pop_out", 59671u);
		IconTTF.Indirection.Add("ds_snap_top", 59672u);
		IconTTF.Indirection.Add("ds_snap_bottom", 59673u);
		IconTTF.Indirection.Add("ds_embed_curve", 59674u);
		IconTTF.Indirection.Add("ds_shared_curve", 59675u);
		IconTTF.Indirection.Add("ds_convertkeys", 59676u);
	}
}
