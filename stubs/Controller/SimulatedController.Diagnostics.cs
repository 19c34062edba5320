// Stand-in for the device (the controller), part 3: diagnostics. User (resettable) and factory
// metric counters, the temperature and pump-current histograms, and the event log (EventLog in
// part 1, its index the absolute index): RMC, RMH, RLI, RLE (one frame per entry, then the
// terminator), CVM and CCL. RLL (the latest entry of a class) is in part 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Stubs
{
    public partial class SimulatedController
    {
        /// <summary>Metrics sent as 4 ASCII characters; the others as 4 bytes LE (int).</summary>
        public static readonly byte[] TextMetrics = { 21, 15, 6 };

        /// <summary>RMC set 1 (user, cleared by CVM) and set 0 (factory), by metric id.</summary>
        public readonly Dictionary<byte, float> UserMetrics = new Dictionary<byte, float>
        {
            [28] = 12, [10] = 86400, [1] = 340, [4] = 355, [2] = 6, [12] = 9, [3] = 2, [18] = 5400,
            [13] = 72000, [14] = 4100, [7] = 3, [8] = 1, [9] = 1, [23] = 600, [24] = 6, [25] = 80,
            [21] = 23.5f, [15] = 24.8f, [6] = 2.5f, [11] = 5, [16] = 38, [17] = 21
        };

        public readonly Dictionary<byte, float> FactoryMetrics = new Dictionary<byte, float>
        {
            [28] = 40, [10] = 900000, [1] = 5200, [4] = 5300, [2] = 31, [12] = 44, [3] = 17, [18] = 61200,
            [13] = 800000, [14] = 52000, [7] = 20, [8] = 9, [9] = 4, [23] = 7200, [24] = 7, [25] = 80,
            [21] = 22.9f, [15] = 25.1f, [6] = 3.1f, [11] = -12, [16] = 51, [17] = 19
        };

        /// <summary>
        /// RMH: seconds per bucket, by type: 0 temperature (below -20, -20..0, ... 60..80, above 80
        /// °C), 1 pump current (below 1, 1..3, 3..5, 5..7, 7..9, above 9 A).
        /// </summary>
        public readonly Dictionary<byte, uint[]> UserHistograms = new Dictionary<byte, uint[]>
        {
            [0] = new uint[] { 0, 3600, 36000, 18000, 5400, 0, 0 },
            [1] = new uint[] { 72000, 1800, 5400, 3600, 900, 0 }
        };

        public readonly Dictionary<byte, uint[]> FactoryHistograms = new Dictionary<byte, uint[]>
        {
            [0] = new uint[] { 1800, 90000, 360000, 270000, 54000, 9000, 0 },
            [1] = new uint[] { 720000, 36000, 43200, 28800, 7200, 1800 }
        };

        partial void AddDiagnosticsCommands()
        {
            Handlers["RMC"] = payload =>
            {
                var metrics = payload[0] == 1 ? UserMetrics : FactoryMetrics;
                var ids = payload.Skip(1).ToList();
                if (ids.Any(x => !metrics.ContainsKey(x)))
                {
                    return Err(ControllerError.FormatInvalid);
                }
                return Ok(ids.SelectMany(x => TextMetrics.Contains(x)
                    ? Encoding.ASCII.GetBytes(metrics[x].ToString("0.0", CultureInfo.InvariantCulture).PadRight(4, '\0').Substring(0, 4))
                    : BitConverter.GetBytes((int)metrics[x])).ToArray());
            };
            Handlers["RMH"] = payload =>
            {
                var histograms = payload[0] == 1 ? UserHistograms : FactoryHistograms;
                return histograms.TryGetValue(payload[1], out var buckets)
                    ? Ok(buckets.SelectMany(x => BitConverter.GetBytes(x)).ToArray())
                    : Err(ControllerError.FormatInvalid);
            };
            // The highest index; the app reads 0 to it.
            Handlers["RLI"] = _ => EventLog.Any() ? Ok(BitConverter.GetBytes((uint)EventLog.Count - 1)) : Err(ControllerError.NoLogEntries);
            // From the given index down, count entries that exist, one frame each; then the terminator.
            Handlers["RLE"] = payload =>
            {
                var index = (int)BitConverter.ToUInt32(payload, 0);
                for (var i = index; i > index - payload[4] && i >= 0; i--)
                {
                    if (i < EventLog.Count)
                    {
                        Send(Ok(BitConverter.GetBytes((uint)i).Concat(Encoding.ASCII.GetBytes(EventLog[i] + "\0")).ToArray()));
                    }
                }
                return Ok(0xFF, 0xFF, 0xFF, 0xFF);
            };
            // Clears the user metrics and histograms, and logs it (event 3, the class RLL 3 reads).
            Handlers["CVM"] = payload =>
            {
                if (!PinAccepted(payload))
                {
                    return Err(ControllerError.InvalidPin);
                }
                foreach (var id in UserMetrics.Keys.ToList())
                {
                    UserMetrics[id] = 0;
                }
                foreach (var buckets in UserHistograms.Values)
                {
                    Array.Clear(buckets, 0, buckets.Length);
                }
                Log(3, 1);
                return Ok();
            };
            // Clears the user lubrication count (metric 1).
            Handlers["CCL"] = payload =>
            {
                if (!PinAccepted(payload))
                {
                    return Err(ControllerError.InvalidPin);
                }
                UserMetrics[1] = 0;
                return Ok();
            };
        }
    }
}
