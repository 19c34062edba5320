/*
 * Builds the application's single AutoMapper configuration, which links the database records, the
 * domain models and the view models used by the device, configuration, settings, event, metric and
 * log code. CreateMaps must run once, before any static Mapper.Map call. Most pairs map by
 * property name both ways through ReverseMap. The resolver classes below handle the members whose
 * types or shapes differ between the two sides. These are the Guid device id, the address stored
 * in Id, the device status, the switch flag, the filtered possible values, the localized event
 * names and the log dates.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using AutoMapper;
using AutoMapper.Configuration;
using Led.Common.Helper;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.DB;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.ViewModels.Devices;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.EditConfiguration.ConfigurationRow;
using Led.Common.ViewModels.Logs;

namespace Led.Common.Service
{
    public class MapperService
    {
        public static void CreateMaps()
        {
            Mapper.Initialize(cfg =>
            {
                // AutoMapper 8 tries each generic Enumerable method on the mapped types, and the
                // constrained ones of .NET 7 and later throw there; leaving those out keeps its
                // behaviour on older runtimes.
                ((List<MethodInfo>)((IProfileConfiguration)cfg).SourceExtensionMethods).RemoveAll(m =>
                    m.IsGenericMethodDefinition && m.GetGenericArguments().Any(a =>
                        a.GetGenericParameterConstraints().Length > 0 || a.GenericParameterAttributes != GenericParameterAttributes.None));

                // The stored BleId string is parsed into a Guid and DbDevice.Id becomes
                // DeviceAddress. The reverse map writes the Guid back as text and DeviceAddress
                // back into Id. A stored id such as "ABCDEF01-…" comes back lowercase, because
                // Guid.ToString uses its default hyphenated lowercase form.
                cfg.CreateMap<DbDevice, DeviceModel>().ForMember(model => model.BleId, opt => opt.MapFrom<DeviceIdResolver>())
                    .ForMember(model => model.DeviceAddress, opt => opt.MapFrom<DeviceAddressResolver>())
                .ReverseMap().ForMember(model => model.BleId, opt => opt.MapFrom<DeviceIdReverseResolver>())
                    .ForMember(model => model.Id, opt => opt.MapFrom<DeviceAddressReverseResolver>());
                
                cfg.CreateMap<DbDeviceStatus, DeviceStatusModel>().ReverseMap();
                
                // The forward map is by name only; the reverse map rebuilds the nested
                // DeviceStatus from the view model's flat status properties through
                // DeviceItemResolver.
                cfg.CreateMap<DeviceModel, DeviceItemViewModel>()
                .ReverseMap()
                    .ForMember(model => model.DeviceStatus, opt => opt.MapFrom<DeviceItemResolver>());

                // When a DbConfigurationField is mapped back to a ConfigurationFieldModel,
                // SetMappingOrder makes AutoMapper assign PossibleValues (order 0) before
                // DisplayValue (order 1). The forward direction keeps the default order.
                cfg.CreateMap<ConfigurationFieldModel, DbConfigurationField>().ReverseMap()
                .ForMember(dst => dst.DisplayValue,
                    opts => { opts.SetMappingOrder(1); })
                .ForMember(dst => dst.PossibleValues,
                    opts => { opts.SetMappingOrder(0); })
                ;
                cfg.CreateMap<DbConfigurationField, ShortcutConfigurationField>().ReverseMap();
                // DeviceCount has no same-named source member, so it is counted by
                // ShortcutConfigurationResolver; the reverse map does not use that resolver.
                cfg.CreateMap<DbConfiguration, ShortcutConfigurationModel>().ForMember(model => model.DeviceCount, opt => opt.MapFrom<ShortcutConfigurationResolver>()).ReverseMap();
                cfg.CreateMap<DeviceConfigurationModel, ShortcutConfigurationModel>();
                cfg.CreateMap<ConfigurationFieldModel, ShortcutConfigurationField>();
                
                // Every row view model gets its PossibleValues through PossibleValueResolver, so
                // disabled values never reach a row.
                cfg.CreateMap<ConfigurationFieldModel, ConfigurationRowItemViewModel>()
                    .ForMember(model => model.PossibleValues, opt => opt.MapFrom<PossibleValueResolver>());
                // IncludeBase makes each specialised row type inherit the base row map, including
                // the PossibleValues resolver, so it is not repeated per type.
                cfg.CreateMap<ConfigurationFieldModel, ConfigurationRowTimerItemViewModel>()
                    .IncludeBase<ConfigurationFieldModel, ConfigurationRowItemViewModel>();
                cfg.CreateMap<ConfigurationFieldModel, ConfigurationRowListItemViewModel>()
                    .IncludeBase<ConfigurationFieldModel, ConfigurationRowItemViewModel>();
                cfg.CreateMap<ConfigurationFieldModel, ConfigurationRowNumberItemViewModel>()
                    .IncludeBase<ConfigurationFieldModel, ConfigurationRowItemViewModel>();
                // The switch row additionally turns the text CommandValue into its On flag.
                cfg.CreateMap<ConfigurationFieldModel, ConfigurationRowSwitchItemViewModel>()
                    .IncludeBase<ConfigurationFieldModel, ConfigurationRowItemViewModel>()
                    .ForMember(model => model.On, opt => opt.MapFrom<SwitchValueResolver>());
                
                cfg.CreateMap<SettingsModel, DbSettings>().ReverseMap();
                
                cfg.CreateMap<DbDeviceEvent, DeviceEventModel>().ReverseMap();
                cfg.CreateMap<DeviceEventModel, EventItemViewModel>().ForMember(model => model.Name, opt => opt.MapFrom<EventItemResolver>());
                cfg.CreateMap<DbMetricCounter, DeviceMetricCounterModel>().ReverseMap();
                cfg.CreateMap<DbMetricHistogram, DeviceHistogramItemModel>().ReverseMap();
                // LogDate is a DateTimeOffset in the record and a DateTime in the model, so both
                // directions go through resolvers that also keep the year-1 "unset" value.
                cfg.CreateMap<DbLatestLogEntry, LatestLogEntryModel>().ForMember(model => model.LogDate, opt => opt.MapFrom<LatestLogResolver>()).ReverseMap().ForMember(model => model.LogDate, opt => opt.MapFrom<LatestLogReverseResolver>());
                cfg.CreateMap<DbUsageData, UsageDataModel>().ReverseMap();
            });
        }
    }
    
    /// <summary>
    /// Copies the field's possible values for display, leaving out disabled ones. It never returns
    /// null: a null or empty source gives an empty list.
    /// </summary>
    class PossibleValueResolver : IValueResolver<ConfigurationFieldModel, ConfigurationRowItemViewModel, System.Collections.Generic.List<PossibleValueModel>>
    {
        public System.Collections.Generic.List<PossibleValueModel> Resolve(ConfigurationFieldModel source, ConfigurationRowItemViewModel destination, System.Collections.Generic.List<PossibleValueModel> destMember, ResolutionContext context)
        {
            if (source.PossibleValues == null || !source.PossibleValues.Any())
            {
                return new System.Collections.Generic.List<PossibleValueModel>();
            }

            // Builds new items rather than reusing the source objects, copying only CommandValue,
            // DisplayValue and Firmware. For example, three values with one disabled give a list
            // of two fresh items.
            return source.PossibleValues
                .Where(x => !x.Disabled)
                .Select(x => new PossibleValueModel()
                {
                    CommandValue = x.CommandValue,
                    DisplayValue = x.DisplayValue,
                    Firmware = x.Firmware,
                }).ToList();
        }
    }
    
    /// <summary>
    /// Reads a switch state stored as numeric text. An empty or null value is off, "0" is false,
    /// and any other integer, such as "1" or "2", is true.
    /// </summary>
    class SwitchValueResolver : IValueResolver<ConfigurationFieldModel, ConfigurationRowSwitchItemViewModel, bool>
    {
        public bool Resolve(ConfigurationFieldModel source, ConfigurationRowSwitchItemViewModel destination, bool destMember, ResolutionContext context)
        {
            if (string.IsNullOrEmpty(source.CommandValue))
            {
                return false;
            }

            // Text that is not an integer, such as "on", makes Convert.ToInt32 throw a
            // FormatException.
            return Convert.ToBoolean(Convert.ToInt32(source.CommandValue));
        }
    }
    
    /// <summary>
    /// Counts only the configuration's devices whose IsRemember is set; for example, 3 devices with
    /// 2 remembered give 2. Devices must not be null.
    /// </summary>
    class ShortcutConfigurationResolver : IValueResolver<DbConfiguration, ShortcutConfigurationModel, int>
    {
        public int Resolve(DbConfiguration source, ShortcutConfigurationModel destination, int destMember, ResolutionContext context)
        {
            return source.Devices.Count(x=>x.IsRemember);
        }
    }

    class DeviceItemResolver : IValueResolver<DeviceItemViewModel, DeviceModel, DeviceStatusModel>
    {
        public DeviceStatusModel Resolve(DeviceItemViewModel source, DeviceModel destination, DeviceStatusModel destMember, ResolutionContext context)
        {
            return new DeviceStatusModel()
            {
                DeviceState = source.DeviceState,
                LowLevel = source.LowLevel,
                IsLowLevelEnabled = source.IsLowLevelEnabled,
                IsLevelWarning = source.IsLevelWarning
            };
        }
    }
    
    /// <summary>
    /// Looks up a localized name under a key built from the event id; EventId 5 uses the key
    /// "EventLog5".
    /// </summary>
    class EventItemResolver : IValueResolver<DeviceEventModel, EventItemViewModel, string>
    {
        public string Resolve(DeviceEventModel source, EventItemViewModel destination, string destMember, ResolutionContext context)
        {
            return LocalizationBinder.GetText($"EventLog{source.EventId}");
        }
    }
    
    class LatestLogResolver : IValueResolver<DbLatestLogEntry,LatestLogEntryModel,DateTime>
    {
        public DateTime Resolve(DbLatestLogEntry source, LatestLogEntryModel destination, DateTime destMember, ResolutionContext context)
        {
            // A stored date in year 1 or earlier counts as unset and maps to DateTime.MinValue,
            // keeping the sentinel rather than converting it. Others map as UTC, so the way back
            // keeps the instant.
            if(source.LogDate.Year <= 1) return DateTime.MinValue;
            // UtcDateTime yields a DateTime whose Kind is Utc.
            return source.LogDate.UtcDateTime;
        }
    }
    
    /// <summary>
    /// Turns the model's DateTime back into the stored DateTimeOffset; year 1 or earlier becomes
    /// DateTimeOffset.MinValue.
    /// </summary>
    class LatestLogReverseResolver : IValueResolver<LatestLogEntryModel,DbLatestLogEntry, DateTimeOffset>
    {
        public DateTimeOffset Resolve(LatestLogEntryModel source, DbLatestLogEntry destination, DateTimeOffset destMember, ResolutionContext context)
        {
            if(source.LogDate.Year <= 1) return DateTimeOffset.MinValue;
            // The offset comes from the DateTime's Kind: a Utc value from LatestLogResolver gets
            // offset zero, a Local or Unspecified one gets the local offset. The year guard above
            // also keeps year-1 values with a positive local offset from falling below the minimum
            // UTC time, where this constructor throws.
            return new DateTimeOffset(source.LogDate);
        }
    }
    
    class DeviceIdResolver : IValueResolver<DbDevice, DeviceModel, Guid>
    {
        public Guid Resolve(DbDevice source, DeviceModel destination, Guid destMember, ResolutionContext context)
        {
            // Guid.Parse throws on a null or malformed BleId, so every stored device must hold a
            // valid Guid string.
            return Guid.Parse(source.BleId);
        }
    }
    
    class DeviceIdReverseResolver : IValueResolver<DeviceModel, DbDevice, string>
    {
        public string Resolve(DeviceModel source, DbDevice destination, string destMember, ResolutionContext context)
        {
            return source.BleId.ToString();
        }
    }
    
    class DeviceAddressResolver : IValueResolver<DbDevice, DeviceModel, string>
    {
        public string Resolve(DbDevice source, DeviceModel destination, string destMember, ResolutionContext context)
        {
            return source.Id;
        }
    }
    
    class DeviceAddressReverseResolver : IValueResolver<DeviceModel, DbDevice, string>
    {
        public string Resolve(DeviceModel source, DbDevice destination, string destMember, ResolutionContext context)
        {
            return source.DeviceAddress;
        }
    }
    
}
