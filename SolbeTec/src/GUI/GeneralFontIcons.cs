/*
 * Registers a fixed table of icon names, each paired with an integer, in the shared
 * IconTTF.Indirection lookup so other code can look an icon up by name. Init must run before any
 * of these names are looked up through Indirection. The values are not unique: several runs of
 * names each restart counting near 59648, so many different names share the same number.
 */
using Graphics;

namespace SolbeTec.GUI
{
	internal static class GeneralFontIcons
	{
		/// <summary>
		/// Every pair is added unconditionally, with no check for a name that is already present,
		/// so what a second call does depends on how Indirection.Add treats a repeated key.
		/// </summary>
		public static void Init()
		{
			// The first run counts up by one from 59648 to 59659, one step per name.
			IconTTF.Indirection.Add("IDE_move_icon", 59648);
			IconTTF.Indirection.Add("IDE_icon_search", 59649);
			IconTTF.Indirection.Add("IDE_chevron_right", 59650);
			IconTTF.Indirection.Add("IDE_chevron_down", 59651);
			IconTTF.Indirection.Add("IDE_chevron_left", 59652);
			IconTTF.Indirection.Add("IDE_chevron_up", 59653);
			IconTTF.Indirection.Add("IDE_icon_arrow_right", 59654);
			IconTTF.Indirection.Add("IDE_icon_menu", 59655);
			IconTTF.Indirection.Add("IDE_icon_arrow_down", 59656);
			IconTTF.Indirection.Add("IDE_close_icon", 59657);
			IconTTF.Indirection.Add("IDE_close_icon_semibold", 59658);
			IconTTF.Indirection.Add("IDE_close_icon_bold", 59659);
			// These two names reuse numbers from the first run: 59649 matches IDE_icon_search and
			// 59648 matches IDE_move_icon.
			IconTTF.Indirection.Add("icon_gen_record_keys", 59649);
			IconTTF.Indirection.Add("icon_gen_record_keys_active", 59648);
			// The events run continues at 59662 and rises to 59672, and icon_evt_destroy takes the
			// next value, 59673.
			IconTTF.Indirection.Add("events_icon_dragstart", 59662);
			IconTTF.Indirection.Add("events_icon_flick", 59663);
			IconTTF.Indirection.Add("events_icon_flick_left", 59664);
			IconTTF.Indirection.Add("events_icon_flick_right", 59665);
			IconTTF.Indirection.Add("events_icon_rotate", 59666);
			IconTTF.Indirection.Add("events_icon_pinchin", 59667);
			IconTTF.Indirection.Add("events_icon_pinchout", 59668);
			IconTTF.Indirection.Add("events_icon_tap", 59669);
			IconTTF.Indirection.Add("events_icon_double_tap", 59670);
			IconTTF.Indirection.Add("events_icon_dragging", 59671);
			IconTTF.Indirection.Add("events_icon_dragend", 59672);
			IconTTF.Indirection.Add("icon_evt_destroy", 59673);
			// From here the count goes back to 59649 and rises to 59661, again overlapping values
			// given to earlier names.
			IconTTF.Indirection.Add("icon_evt_draw", 59649);
			IconTTF.Indirection.Add("icon_evt_gesture", 59650);
			IconTTF.Indirection.Add("icon_evt_key_down", 59651);
			IconTTF.Indirection.Add("icon_evt_key_pressed", 59652);
			IconTTF.Indirection.Add("icon_evt_key_up", 59653);
			IconTTF.Indirection.Add("icon_evt_mouse", 59654);
			IconTTF.Indirection.Add("icon_evt_other", 59655);
			IconTTF.Indirection.Add("icon_evt_step", 59656);
			IconTTF.Indirection.Add("icon_evt_alarm", 59657);
			IconTTF.Indirection.Add("icon_evt_asynchronous", 59658);
			IconTTF.Indirection.Add("icon_evt_clean_up", 59659);
			IconTTF.Indirection.Add("icon_evt_collision", 59660);
			IconTTF.Indirection.Add("icon_evt_create", 59661);
			// A third run starts again at 59648 and climbs by one to 59665 at bar_zoom_reset.
			IconTTF.Indirection.Add("icon_ide_target_download", 59648);
			IconTTF.Indirection.Add("icon_ide_upgrade", 59649);
			IconTTF.Indirection.Add("icon_ide_account", 59650);
			IconTTF.Indirection.Add("bar_clean", 59651);
			IconTTF.Indirection.Add("bar_debug", 59652);
			IconTTF.Indirection.Add("bar_expand_collapse_docs", 59653);
			IconTTF.Indirection.Add("bar_game_options", 59654);
			IconTTF.Indirection.Add("bar_help", 59655);
			IconTTF.Indirection.Add("bar_home", 59656);
			IconTTF.Indirection.Add("bar_import_folder", 59657);
			IconTTF.Indirection.Add("bar_new_project", 59658);
			IconTTF.Indirection.Add("bar_run_game", 59659);
			IconTTF.Indirection.Add("bar_save", 59660);
			IconTTF.Indirection.Add("bar_stop_game", 59661);
			IconTTF.Indirection.Add("bar_target", 59662);
			IconTTF.Indirection.Add("bar_zoom_in", 59663);
			IconTTF.Indirection.Add("bar_zoom_out", 59664);
			IconTTF.Indirection.Add("bar_zoom_reset", 59665);
			// Both reuse numbers from the run above: 59658 equals bar_new_project and 59656 equals
			// bar_home.
			IconTTF.Indirection.Add("icon_G", 59658);
			IconTTF.Indirection.Add("icon_ai_chat_bot", 59656);
		}
	}
}
