using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolbeTec.MVC
{
	/// <summary>
	/// The project's configurations: a tree under "default", each configuration inheriting the
	/// values of its parent. Models keep their values per configuration as ConfigDeltas; renaming,
	/// merging or deleting a configuration here does the same to every model's deltas.
	/// </summary>
	public static class ConfigTree
	{
		public const string DefaultConfig = "default";

		private static readonly Regex ms_validName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");

		/// <summary>
		/// Each configuration's parent ("default" has none), in the order they were added.
		/// </summary>
		private static readonly List<KeyValuePair<string, string>> ms_configs = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(DefaultConfig, null) };

		private static string ms_currentConfig = DefaultConfig;

		public static string CurrentConfig { get { return ms_currentConfig; } }

		private static int IndexOf(string _configName)
		{
			return ms_configs.FindIndex(_pair => _pair.Key == _configName);
		}

		private static string ParentOf(string _configName)
		{
			int index = IndexOf(_configName);
			return index < 0 ? null : ms_configs[index].Value;
		}

		public static List<string> GetAvailableConfigs()
		{
			return ms_configs.Select(_pair => _pair.Key).ToList();
		}

		/// <summary>
		/// The configuration on top, then its parent, down to "default" at the bottom; empty for
		/// an unknown name.
		/// </summary>
		public static Stack<string> GetConfigStack(string _configName)
		{
			List<string> chain = new List<string>();
			for (string config = IndexOf(_configName) < 0 ? null : _configName; config != null; config = ParentOf(config))
			{
				chain.Add(config);
			}
			chain.Reverse();
			return new Stack<string>(chain);
		}

		/// <summary>
		/// Every configuration below _configName (children, their children...).
		/// </summary>
		public static List<string> GetDependantConfigs(string _configName)
		{
			List<string> dependants = new List<string>();
			foreach (var pair in ms_configs)
			{
				if (pair.Value == _configName)
				{
					dependants.Add(pair.Key);
					dependants.AddRange(GetDependantConfigs(pair.Key));
				}
			}
			return dependants;
		}

		public static eConfigTreeResult AddConfig(string _configName, string _parentConfigName)
		{
			if (string.IsNullOrEmpty(_configName) || !ms_validName.IsMatch(_configName))
			{
				return eConfigTreeResult.ConfigNameInvalid;
			}
			if (string.Equals(_configName, DefaultConfig, StringComparison.OrdinalIgnoreCase))
			{
				return eConfigTreeResult.ConfigNameReserved;
			}
			if (IndexOf(_configName) >= 0)
			{
				return eConfigTreeResult.DuplicateEntry;
			}
			string parent = _parentConfigName ?? DefaultConfig;
			if (IndexOf(parent) < 0)
			{
				return eConfigTreeResult.ConfigDoesNotExist;
			}
			ms_configs.Add(new KeyValuePair<string, string>(_configName, parent));
			return eConfigTreeResult.OK;
		}

		public static eConfigTreeResult RenameConfig(string _configName, string _newConfigName)
		{
			int index = IndexOf(_configName);
			if (index < 0)
			{
				return eConfigTreeResult.ConfigDoesNotExist;
			}
			if (_configName == DefaultConfig || string.Equals(_newConfigName, DefaultConfig, StringComparison.OrdinalIgnoreCase))
			{
				return eConfigTreeResult.ConfigNameReserved;
			}
			if (string.IsNullOrEmpty(_newConfigName) || !ms_validName.IsMatch(_newConfigName))
			{
				return eConfigTreeResult.ConfigNameInvalid;
			}
			if (IndexOf(_newConfigName) >= 0)
			{
				return eConfigTreeResult.DuplicateEntry;
			}
			for (int i = 0; i < ms_configs.Count; i++)
			{
				var pair = ms_configs[i];
				ms_configs[i] = new KeyValuePair<string, string>(pair.Key == _configName ? _newConfigName : pair.Key, pair.Value == _configName ? _newConfigName : pair.Value);
			}
			foreach (ModelBase model in ModelManager.AllModelsOfAllManagers())
			{
				ConfigDelta delta;
				if (model.ConfigDeltas.TryGetValue(_configName, out delta))
				{
					model.ConfigDeltas.Remove(_configName);
					delta.Rename(_newConfigName);
					model.ConfigDeltas[_newConfigName] = delta;
				}
			}
			if (ms_currentConfig == _configName)
			{
				ms_currentConfig = _newConfigName;
			}
			return eConfigTreeResult.OK;
		}

		/// <summary>
		/// Removes a configuration, the ones below it and every model's values for them.
		/// "default" stays.
		/// </summary>
		public static void DeleteConfig(string _configName)
		{
			if (_configName == DefaultConfig || IndexOf(_configName) < 0)
			{
				return;
			}
			string parent = ParentOf(_configName);
			List<string> removed = GetDependantConfigs(_configName);
			removed.Add(_configName);
			ms_configs.RemoveAll(_pair => removed.Contains(_pair.Key));
			foreach (ModelBase model in ModelManager.AllModelsOfAllManagers())
			{
				foreach (string config in removed)
				{
					model.ConfigDeltas.Remove(config);
				}
			}
			if (removed.Contains(ms_currentConfig))
			{
				ms_currentConfig = parent;
			}
		}

		/// <summary>
		/// Folds _configName's values into _intoConfigName (its values win), moves its children
		/// under _intoConfigName and removes it.
		/// </summary>
		public static eConfigTreeResult MergeConfigs(string _configName, string _intoConfigName)
		{
			if (IndexOf(_configName) < 0 || IndexOf(_intoConfigName) < 0)
			{
				return eConfigTreeResult.ConfigDoesNotExist;
			}
			if (_configName == DefaultConfig || _configName == _intoConfigName)
			{
				return eConfigTreeResult.InvalidOperation;
			}
			foreach (ModelBase model in ModelManager.AllModelsOfAllManagers())
			{
				ConfigDelta delta;
				if (model.ConfigDeltas.TryGetValue(_configName, out delta))
				{
					ConfigDelta target;
					if (!model.ConfigDeltas.TryGetValue(_intoConfigName, out target))
					{
						target = new ConfigDelta(_intoConfigName, model.GetType());
						model.ConfigDeltas[_intoConfigName] = target;
					}
					delta.MergeInto(target);
					model.ConfigDeltas.Remove(_configName);
				}
			}
			for (int i = 0; i < ms_configs.Count; i++)
			{
				if (ms_configs[i].Value == _configName)
				{
					ms_configs[i] = new KeyValuePair<string, string>(ms_configs[i].Key, _intoConfigName);
				}
			}
			ms_configs.RemoveAt(IndexOf(_configName));
			if (ms_currentConfig == _configName)
			{
				ms_currentConfig = _intoConfigName;
			}
			return eConfigTreeResult.OK;
		}

		/// <summary>
		/// Makes _configName the configuration the IDE edits and builds.
		/// </summary>
		public static void SetConfig(string _configName)
		{
			if (IndexOf(_configName) >= 0)
			{
				ms_currentConfig = _configName;
			}
		}
	}
}
