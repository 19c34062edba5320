/*
 * Event arguments that carry an on/off state change as the previous and the new value.
 */
using System;

namespace Led.Common.Model
{
    public class BleChangedEventArgs : EventArgs
    {
        public enum BleState {
            On,
            Off
        }

        public BleState NewState { get; set; }
        public BleState OldState { get; set; }
    }
}
