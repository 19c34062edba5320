using System;
using AutoMapper;
using Led.Common.Helper;
using Led.Common.Model.Ble;
using Led.Common.Model.DB;
using Led.Common.Model.Diagnostics;
using Led.Common.Service;
using Led.Common.ViewModels.Logs;
using Xunit;

namespace Led.Common.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void Firmware_versions_parse_round_trip_and_compare_with_null_lowest()
        {
            var version = FirmwareVersion.FromString("1.03.004");
            Assert.Equal("1.03.004", version.ToString());
            Assert.Equal("1.03.005", FirmwareVersion.FromString("fw/1.03.005.bin").ToString());
            Assert.True(version < FirmwareVersion.FromString("1.10.000"));
            Assert.True(version >= FirmwareVersion.FromString("1.03.004"));
            Assert.True((FirmwareVersion)null <= version);
            Assert.False(version <= null);
        }

        [Fact]
        public void Event_text_becomes_an_event_and_anything_else_nothing()
        {
            var item = DiagnosticsConstants.GetEventByResponse(14, "4;0;05-03-2024 13:45:00;PressureTimeOut");
            Assert.Equal(14u, item.AbsoluteIndex);
            Assert.Equal(4, item.EventId);
            Assert.Equal(DiagnosticsEventType.Error, item.Type);
            Assert.Equal(new DateTime(2024, 3, 5, 13, 45, 0), item.DateTime);
            Assert.Equal("PressureTimeOut", item.LogValue);

            Assert.Null(DiagnosticsConstants.GetEventByResponse(1, "4;7;05-03-2024 13:45:00;x"));
            Assert.Null(DiagnosticsConstants.GetEventByResponse(1, "garbage"));
        }

        [Fact]
        public void A_stored_latest_log_date_maps_to_the_model_and_back_unchanged_off_UTC()
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Mapper.Reset();
                MapperService.CreateMaps();
                // Realm gives stored dates back in UTC.
                var stored = new DbLatestLogEntry { LogDate = new DateTimeOffset(2024, 3, 5, 13, 45, 0, TimeSpan.Zero) };
                var back = Mapper.Map<DbLatestLogEntry>(Mapper.Map<LatestLogEntryModel>(stored));
                Assert.Equal(stored.LogDate, back.LogDate);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
