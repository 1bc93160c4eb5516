/*
 * Declares contracts for the sync settings gadgets: an id and name selection manager, and a layout
 * mediator pairing gadgets with preferences. It also declares a context bundling the option
 * accessor, window, cancellation source and saver, an options update strategy fed a dictionary,
 * and a two-value result.
 */
using System.Collections.Generic;
using System.Threading;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync;

public interface IIdAndNameInforamitonManager
{
	ISelectionItem CurrentItemInGameOptions { get; }

	IReadOnlyList<ISelectionItem> GetItems();

	ISelectionItem SelectedItem { get; set; }

	string SelectedItemId { get; }

	string SelectedItemName { get; }
}

/// <summary>
/// Extends the interface of the same simple name in SolbeTec.GUI. Inside this namespace the bare
/// name means this one, so the base must be written in full.
/// </summary>
public interface ILayoutMediator : SolbeTec.GUI.ILayoutMediator
{
	void Add(GUIBase gui, SolbeTec.Core.Utils.Preferences.Preference pref);

	void InitializeGadgets();
}

public interface ITormeViaSettingsContext
{
	IGXOptionAccessor Adapter { get; }

	Window Window { get; }

	CancellationTokenSource CancelToken { get; }

	IOptionsSaver OptionsSaver { get; }

	void GenerateNewCancelToken();
}

public interface IOptionsSaver
{
	Window Window { get; }

	void ForceSave(string _value = "");
}

public interface IOptionsUpdatingStrategy
{
	void UpdateOptions(Dictionary<string, object> _gameData);
}

public interface ISelectionItem
{
	string Name { get; }

	string DisplayedName { get; }

	string Id { get; }

	bool IsEmpty { get; }
}

public enum RequestResult
{
	Ok = 0,
	Failed = 1,
}
