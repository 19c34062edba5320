/*
 * Holds the outcome of one controller command: a status, an error type and the raw response bytes.
 */
using Led.Common.Enums;

namespace Led.Common.ControllerProcess
{
    public class CommandResponse
    {
        public CommandResponseStatus Status { get; set; }
        public CommandErrorType ErrorType { get; set; }
        public byte[] Response { get; set; }
    }
}
