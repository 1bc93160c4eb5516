/*
 * Declares environment settings contracts: a configuration creator and an observer for valid,
 * invalid and start-time changes. It also declares a preferences manager, a validator given the
 * changed names, and an adapter for macros, file reads, SSO logout and signature checks.
 */
using System.Collections.Generic;

namespace SolbeTec.User.TormeViaEnvironments;

/// <summary>
/// GetConfiguration returns an unnamed tuple, so callers read its two flags by position as Item1
/// and Item2.
/// </summary>
public interface IEnvironmentConfigurationCreator
{
	(bool, bool, EnvironmentConfiguration) GetConfiguration();
}

public interface IEnvironmentObserver
{
	void OnValidSettingsApplied();

	void OnInvalidSettingsDetected();

	void OnEnvironmentChangedOnStart(EnvironmentSwitchFailEventData eventData);
}

public interface IEnvironmentPreferencesManager
{
	EnvironmentPreferences GetCurrentPreferences();

	void ResetCurrentPreferences();

	EnvironmentPreferences LoadPreviousPreferences();

	void DeleteEnvironmentsSettings();

	void SaveCurrentPreferencesAsPrevious();
}

public interface IEnvironmentsPreferencesValidator
{
	void ValidatePreferences(List<string> _changed);
}

public interface IIdeAdapter
{
	void ReplaceMacro(string _text, string _value);

	bool CheckFileExists(string _path);

	string ReadTextFile(string _path);

	void LogoutSSOUser();

	bool ValidateSignedValues(string values, string _signature);
}
