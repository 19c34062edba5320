/*
 * Stores ShortcutConfigurationModel records under string ids: listing, an existence check, save
 * with an update flag, and delete. Lookups go by id or by device address.
 */
using System;
using System.Collections.Generic;
using Led.Common.Model.DB;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Service;
using Realms;

namespace Led.Common.Interfaces
{
    public interface IConfigurationDbService
    {
        List<ShortcutConfigurationModel> ListConfigurations();

        bool AnyConfigurationExists();

        ShortcutConfigurationModel GetConfiguration(string id);

        void SaveConfiguration(ShortcutConfigurationModel configuration, bool update = false);

        void DeleteConfiguration(string id);

        /// <summary>
        /// Takes the configuration's own Guid along with the name to check.
        /// </summary>
        bool ConfigurationNameWithNameExists(Guid id, string configurationName);

        ShortcutConfigurationModel GetDeviceConfiguration(string deviceAddress);
    }
}
