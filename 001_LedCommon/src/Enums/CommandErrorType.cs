/*
 * Error codes stored in a byte. ParseResponse casts byte 6 of an ERR reply to this type, and a
 * reply too short to hold that byte keeps None (0).
 */
using Led.Common.Model.Ble;
using Led.Common.Model.Diagnostics;

namespace Led.Common.Enums
{
    public enum CommandErrorType : byte
    {
        None = 0,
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
        NoLogEntries = 11,
        ConnectionLost = 100,
        OperationCancelled = 101,
        DeviceInSetupMode = 102,
        IncorrectResponse = 103,
    }
}
