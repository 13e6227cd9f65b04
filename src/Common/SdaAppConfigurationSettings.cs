using System;
using System.Collections.Generic;
using System.Configuration;

namespace IXVEVO.Sda.Common
{
    public class SdaAppConfigurationSettings : ISdaAppConfigurationSettings
    {
        /// <summary>
        /// Default names read by the parameterless Load. They are split on commas with no trimming,
        /// so spaces would become part of the key.
        /// </summary>
        private const string ItemNames = "ServerAddresses,WellKnownServerName,DeviceMonitorDelay";

        readonly private Dictionary<string, ConfigurationItem> _items = new Dictionary<string, ConfigurationItem>();

        /// <summary>
        /// Get Value that was loaded into the current instance from a previous call to Load
        /// </summary>
        public string GetSetting(string name)
        {
            // Unknown names and names never loaded both read as an empty string, the same as a
            // setting present with no value.
            if (!_items.ContainsKey(name))
                return string.Empty;

            return _items[name].Value;
        }

        public void SetSetting(string name, string value)
        {
            if (!_items.ContainsKey(name))
                _items.Add(name, new ConfigurationItem());

            _items[name].Value = value;
            // Only dirty items are written by Save, so a value set here stays in memory until Save
            // is called.
            _items[name].IsDirty = true;
        }

        /// <summary>
        /// Save the currently loaded configuration to disk
        /// </summary>
        public virtual void Save()
        {
            // Save the changed settings to the executable's configuration file
            try
            {
                Configuration hpConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var hpSettings = hpConfig.AppSettings.Settings;

                foreach (KeyValuePair<string, ConfigurationItem> item in _items)
                {
                    if (item.Value.IsDirty)
                    {
                        // A null indexer result means the key is absent, so it is added instead of
                        // assigned.
                        if (hpSettings[item.Key] != null)
                        {
                            hpSettings[item.Key].Value = item.Value.Value;
                        }
                        else
                        {
                            // This setting does not exist yet, add it
                            hpSettings.Add(item.Key, item.Value.Value);
                        }
                    }
                }

                // Modified mode writes only the changed properties. RefreshSection makes the next
                // ConfigurationManager read see the new values instead of cached ones.
                hpConfig.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(hpConfig.AppSettings.SectionInformation.Name);

                // Cleared only once the file is written, so after a failed Save the items are
                // still dirty and are written by the next one.
                foreach (var item in _items.Values)
                    item.IsDirty = false;
            }
            catch (ConfigurationErrorsException)
            {
                // Passed on, so the caller does not take the settings as saved.
                throw;
            }
        }

        /// <summary>
        /// Load configuration file with the 'well known' names supported by this class
        /// </summary>
        public virtual void Load()
        {
            Load(ItemNames.Split(','));
        }

        /// <summary>
        /// Load configuration file with a given list of names
        /// </summary>
        /// <param name="names">Items to load from the configuration file, will load a default string</param>
        public void Load(string[] names)
        {
            if (names == null)
                return;

            Configuration hpConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var hpSettings = hpConfig.AppSettings.Settings;

            foreach (string name in names)
            {
                // Missing keys load as an empty string and still create an entry, so the name
                // counts as known afterwards.
                string value = hpSettings[name]?.Value;

                if (value == null)
                    value = string.Empty;

                // Reloading overwrites unsaved edits and clears their dirty flag.
                if (_items.ContainsKey(name))
                {
                    _items[name].Value = value;
                    _items[name].IsDirty = false;
                }
                else
                {
                    _items.Add(name, new ConfigurationItem() { IsDirty = false, Value = value });
                }
            }
        }
    }

    public class ConfigurationItem
    {
        public bool IsDirty { get; set; }
        public string Value { get; set; }
    }
}
