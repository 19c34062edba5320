// Stand-in for the device (the controller), part 2: how its runs go on with time, as the device
// details read them. A test run counts 10 steps and then ends in Idle; a manual run lasts until
// WRS; a test puts it in alarm with RaiseAlarm. Each new state is timed from when it
// began. RS2 reports the mode that the parameter table gives the state (lubricating: field 21 and
// the pressure input 03:1; otherwise field 14) and its value: the seconds spent in the state for
// the timer modes, the test step, or, for the pressure sensor, cycle and machine count modes, the
// reading a test sets in FirstValue.
using System;

namespace Stubs
{
    public partial class SimulatedController
    {
        /// <summary>When the current state began, on the machine's clock.</summary>
        public DateTime StateSince = DateTime.Now;

        /// <summary>How long each of a test run's 10 steps takes.</summary>
        public TimeSpan TestStep = TimeSpan.FromSeconds(1);

        /// <summary>Puts the controller in alarm with the code (the app's DeviceAlarmEnum) that RS3 reports.</summary>
        public void RaiseAlarm(byte alarm)
        {
            lock (_lock)
            {
                Status = ControllerState.Alarm;
                Alarm = alarm;
                StateSince = DateTime.Now;
            }
        }

        partial void AddDeviceDetailsCommands()
        {
            foreach (var command in new[] { "RS1", "RS2", "RS3", "WRT", "WRN", "WRS", "CLA" })
            {
                var answer = Handlers[command];
                Handlers[command] = payload =>
                {
                    Advance();
                    var state = Status;
                    var frame = answer(payload);
                    if (Status != state)
                    {
                        StateSince = DateTime.Now;
                    }
                    return frame;
                };
            }
        }

        /// <summary>Ends a test run whose steps are done, then sets the mode and the value of RS2.</summary>
        void Advance()
        {
            var steps = (DateTime.Now - StateSince).Ticks / TestStep.Ticks;
            if (Status == ControllerState.Test && steps >= 10)
            {
                StateSince += TimeSpan.FromTicks(10 * TestStep.Ticks);
                Status = ControllerState.Idle;
            }

            var end = Parameters["21"][0];
            Mode = Status == ControllerState.Test ? ControllerMode.None
                : Status != ControllerState.Lubricating ? (Parameters["14"][0] == 0 ? ControllerMode.MachineCount : ControllerMode.IdleTimer)
                : end == 0 ? ControllerMode.Cycle
                : end == 2 ? ControllerMode.RunTimer
                : Parameters["03:1"][0] == 5 ? ControllerMode.PressureSwitch : ControllerMode.PressureSensor;
            if (Mode == ControllerMode.None)
            {
                FirstValue = (uint)steps;
            }
            else if (Mode == ControllerMode.IdleTimer || Mode == ControllerMode.RunTimer || Mode == ControllerMode.PressureSwitch)
            {
                FirstValue = (uint)(DateTime.Now - StateSince).TotalSeconds;
            }
        }
    }
}
