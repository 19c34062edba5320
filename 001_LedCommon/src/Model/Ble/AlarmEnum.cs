namespace Led.Common.Model.Ble
{
    /// <summary>
    /// For the returned from device value
    /// </summary>
    public enum DeviceAlarmEnum
    {
        /// <summary>
        /// Values must match the codes the device sends; do not renumber.
        /// </summary>
        None = 0,
        PressureTimeOut = 1,
        PressureVent = 2,
        CycleTimeOut = 3,
        SolenoidFault = 4,
        MachineCountTimeOut = 5,
        /// <summary>
        /// LowLevel shares code 6 with DeviceWarningEnum, so the same code can arrive as alarm or
        /// warning.
        /// </summary>
        LowLevel = 6,
        GenericAlarmInput1 = 7,
        GenericAlarmInput2 = 8,
        GenericAlarmInput3 = 9,
        GenericAlarmInput4 = 10,
        SensorFault = 11,
        PumpOutputShortCircuit = 12,
        AuxiliaryOutputShortCircuit = 13,
        SensorOutput1ShortCircuit = 14,
        SensorOutput2ShortCircuit = 15,
    }

    /// <summary>
    /// For the returned from device value
    /// </summary>
    public enum DeviceWarningEnum
    {
        None = 0,
        /// <summary>
        /// Kept equal to DeviceAlarmEnum.LowLevel so both enums read the same device code.
        /// </summary>
        LowLevel = 6,
    }
}
