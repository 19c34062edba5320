// Stand-in for the device (the controller), part 1: its identity, the parameter table and the
// settings transaction, status, clock, test and manual runs, alarm and the latest log entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public enum ControllerError : byte
    {
        SettingsInvalid = 1,
        FormatInvalid = 2,
        UpdateNotStarted = 3,
        AlreadyStarted = 4,
        LogError = 5,
        InvalidPin = 6,
        UnresolvedAlarmPresent = 7,
        ImageTooLarge = 8,
        SequenceError = 9,
        InvalidControllerState = 10,
        NoLogEntries = 11
    }

    public enum ControllerState : byte
    {
        Alarm = 1,
        Idle = 2,
        Lubricating = 3,
        Setup = 4,
        Test = 5,
        FwUpdate = 6,
        PreLubeDelay = 7
    }

    public enum ControllerMode : byte
    {
        None = 0,
        PressureSensor = 1,
        PressureSwitch = 2,
        RunTimer = 3,
        Cycle = 4,
        IdleTimer = 5,
        MachineCount = 6
    }

    public partial class SimulatedController
    {
        /// <summary>The advertised name; the app takes only controller names.</summary>
        public string AdvertisedName = "LED-LUBE";

        /// <summary>R28 / W28.</summary>
        public string FriendlyName;

        /// <summary>R26 tells whether the PIN is asked; STA, and the PIN-carrying commands, check it.</summary>
        public bool SecurityOn = true;
        public string Pin = "1234";

        /// <summary>R22: major, minor, build.</summary>
        public byte[] Firmware = { 1, 3, 4 };

        /// <summary>RBA: 6 bytes.</summary>
        public byte[] Address;

        /// <summary>
        /// R&lt;id&gt; / W&lt;id&gt;: the value bytes of each parameter, keyed by its MessageId, or
        /// MessageId:prefix for one that has a prefix; seeded from the defaults of the app's
        /// ConfigurationFields.json.
        /// </summary>
        public readonly Dictionary<string, byte[]> Parameters = FactoryParameters();

        /// <summary>STA opens the transaction, W… writes are staged in it, APL applies them, CAN drops them.</summary>
        public bool TransactionOpen;
        public readonly Dictionary<string, byte[]> Staged = new Dictionary<string, byte[]>();
        public string StagedName;

        /// <summary>RS1, RS2 and RS3.</summary>
        public ControllerState Status = ControllerState.Idle;
        public ControllerMode Mode = ControllerMode.IdleTimer;
        public uint FirstValue;
        public uint SecondValue;
        public bool LowLevelEnabled = true;
        public byte LowLevel = 80;
        public bool LevelWarning;
        /// <summary>The alarm code (the app's DeviceAlarmEnum) while Status is Alarm; CLA clears it.</summary>
        public byte Alarm;
        public byte Warning;

        /// <summary>RDT / WDT: the controller's clock runs at this offset from the machine's.</summary>
        public TimeSpan ClockOffset;

        /// <summary>
        /// The event log, oldest first, its index the entry's absolute index; each entry is the
        /// text the app parses: "{eventId};{type};{dd-MM-yyyy HH:mm:ss};{value}".
        /// </summary>
        public readonly List<string> EventLog = new List<string>();

        public DateTime Clock
        {
            get => DateTime.Now + ClockOffset;
            set => ClockOffset = value - DateTime.Now;
        }

        /// <summary>Adds an entry at the controller's clock; type 0 is an error, 1 an event.</summary>
        public void Log(int eventId, int type, string value = "")
        {
            EventLog.Add($"{eventId};{type};{Clock.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)};{value}");
        }

        void AddCommands()
        {
            Handlers["R22"] = _ => Ok(Firmware);
            Handlers["R26"] = _ => Ok(SecurityOn ? (byte)1 : (byte)0);
            Handlers["R28"] = _ => Ok(Encoding.ASCII.GetBytes(FriendlyName + "\0"));
            Handlers["RBA"] = _ => Ok(Address);
            Handlers["W28"] = payload => Stage(() => StagedName = Encoding.ASCII.GetString(payload));
            Handlers["STA"] = payload =>
            {
                if (TransactionOpen)
                {
                    return Err(ControllerError.AlreadyStarted);
                }
                if (!PinAccepted(payload))
                {
                    return Err(ControllerError.InvalidPin);
                }
                TransactionOpen = true;
                return Ok();
            };
            Handlers["CAN"] = _ =>
            {
                CloseTransaction();
                return Ok();
            };
            Handlers["APL"] = _ =>
            {
                if (!TransactionOpen)
                {
                    return Err(ControllerError.UpdateNotStarted);
                }
                foreach (var item in Staged)
                {
                    Parameters[item.Key] = item.Value;
                }
                FriendlyName = StagedName ?? FriendlyName;
                CloseTransaction();
                Log(2, 1);
                return Ok();
            };
            Handlers["RS1"] = _ => Ok((byte)Status, 0, LowLevelEnabled ? (byte)1 : (byte)0, LowLevel, LevelWarning ? (byte)1 : (byte)0);
            Handlers["RS2"] = _ => Ok(new[] { (byte)Status, (byte)Mode }.Concat(BitConverter.GetBytes(FirstValue)).Concat(BitConverter.GetBytes(SecondValue)).ToArray());
            Handlers["RS3"] = _ => Ok(Status == ControllerState.Alarm ? Alarm : (byte)0, Warning);
            Handlers["RDT"] = _ =>
            {
                var clock = Clock;
                return Ok((byte)clock.Day, (byte)clock.Month, (byte)(clock.Year - 2000), (byte)clock.Hour, (byte)clock.Minute, (byte)clock.Second);
            };
            Handlers["WDT"] = payload =>
            {
                Clock = new DateTime(payload[2] + 2000, payload[1], payload[0], payload[3], payload[4], payload[5]);
                return Ok();
            };
            Handlers["WRT"] = _ => Run(ControllerState.Test);
            Handlers["WRN"] = _ => Run(ControllerState.Lubricating);
            Handlers["WRS"] = _ =>
            {
                if (Status != ControllerState.Test && Status != ControllerState.Lubricating)
                {
                    return Err(ControllerError.InvalidControllerState);
                }
                Status = ControllerState.Idle;
                Mode = ControllerMode.IdleTimer;
                FirstValue = 0;
                return Ok();
            };
            Handlers["CLA"] = _ =>
            {
                if (Status == ControllerState.Alarm)
                {
                    Status = ControllerState.Idle;
                    Alarm = 0;
                }
                return Ok();
            };
            // The latest entry of a class: 2 configuration changed, 3 metrics reset (the event ids).
            Handlers["RLL"] = payload =>
            {
                var latest = EventLog.LastOrDefault(x => x.StartsWith(payload[0] + ";"));
                return latest == null ? Err(ControllerError.NoLogEntries) : Ok(Encoding.ASCII.GetBytes(latest + "\0"));
            };
        }

        /// <summary>With security off any PIN is taken.</summary>
        public bool PinAccepted(byte[] payload)
        {
            return !SecurityOn || Encoding.ASCII.GetString(payload) == Pin;
        }

        void CloseTransaction()
        {
            TransactionOpen = false;
            Staged.Clear();
            StagedName = null;
        }

        byte[] Stage(Action write)
        {
            if (!TransactionOpen)
            {
                return Err(ControllerError.UpdateNotStarted);
            }
            write();
            return Ok();
        }

        /// <summary>A test or manual run starts from Idle only; an alarm must be cleared first.</summary>
        byte[] Run(ControllerState state)
        {
            if (Status == ControllerState.Alarm)
            {
                return Err(ControllerError.UnresolvedAlarmPresent);
            }
            if (Status != ControllerState.Idle)
            {
                return Err(ControllerError.InvalidControllerState);
            }
            Status = state;
            Mode = state == ControllerState.Test ? ControllerMode.None : ControllerMode.RunTimer;
            FirstValue = 0;
            return Ok();
        }

        /// <summary>
        /// R&lt;id&gt; answers the prefix (if any) and the value; W&lt;id&gt; stages the value.
        /// The first payload byte is a prefix when the table keys the id by prefix. ERR 2 for a
        /// command that is no parameter.
        /// </summary>
        byte[] ReadOrWriteParameter(string command, byte[] payload)
        {
            var id = command.Substring(1);
            var key = Parameters.ContainsKey(id) ? id : payload.Length > 0 ? id + ":" + payload[0] : null;
            if (key == null || !Parameters.ContainsKey(key) || (command[0] != 'R' && command[0] != 'W'))
            {
                return Err(ControllerError.FormatInvalid);
            }

            var prefix = key == id ? new byte[0] : payload.Take(1).ToArray();
            if (command[0] == 'R')
            {
                return Ok(prefix.Concat(Parameters[key]).ToArray());
            }
            return Stage(() => Staged[key] = payload.Skip(prefix.Length).ToArray());
        }

        /// <summary>Each field's CommandValue, encoded as the app writes it for its type.</summary>
        static Dictionary<string, byte[]> FactoryParameters()
        {
            using (var stream = Assembly.Load("Led.Common").GetManifestResourceStream("Led.Common.ConfigurationFields.json"))
            using (var reader = new StreamReader(stream))
            {
                var parameters = new Dictionary<string, byte[]>();
                foreach (var field in JArray.Parse(reader.ReadToEnd()))
                {
                    var key = (string)field["MessageId"] + (field["Prefix"] == null ? "" : ":" + (int)field["Prefix"]);
                    var value = (string)field["CommandValue"] ?? "";
                    switch ((string)field["Type"])
                    {
                        case "Number":
                        case "Switch":
                        case "List":
                            parameters[key] = BitConverter.GetBytes(uint.Parse(value)).Take((int)field["Len"]).ToArray();
                            break;
                        case "Time":
                            parameters[key] = BitConverter.GetBytes(uint.Parse(value));
                            break;
                        case "None":
                        case "Buttons":
                        case "NextScreen":
                            break;
                        default:
                            parameters[key] = Encoding.ASCII.GetBytes(value);
                            break;
                    }
                }
                return parameters;
            }
        }
    }
}
