/*
 * Registers the app's Realm model classes as Realm's default schema types.
 */
using System;
using Realms;
using Realms.Schema;

internal class RealmModuleInitializer
{
    public static void Initialize()
    {
        // These types make up the default schema, so a new Db model class must be added to this
        // list to be part of it.
        RealmSchema.AddDefaultTypes(new Type[]
        {
            typeof(Led.Common.Model.DB.DbConfiguration),
            typeof(Led.Common.Model.DB.DbConfigurationField),
            typeof(Led.Common.Model.DB.DbDevice),
            typeof(Led.Common.Model.DB.DbDeviceStatus),
            typeof(Led.Common.Model.DB.DbDeviceEvent),
            typeof(Led.Common.Model.DB.DbEventIndexRange),
            typeof(Led.Common.Model.DB.DbFirmwareUpdate),
            typeof(Led.Common.Model.DB.DbLatestLogEntry),
            typeof(Led.Common.Model.DB.DbMetricCounter),
            typeof(Led.Common.Model.DB.DbMetricHistogram),
            typeof(Led.Common.Model.DB.DbSettings),
            typeof(Led.Common.Model.DB.DbUsageData),
            typeof(Led.Common.Model.DB.DbUsageDataHistory),
        });
    }
}
