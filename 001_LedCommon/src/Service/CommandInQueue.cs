/*
 * Holds one queued controller command: its id, bytes, cancellation token and a running flag.
 */
using System;
using System.Threading;

namespace Led.Common.Service
{
    public class CommandInQueue
    {
        public Guid Id { get; set; }
        public byte[] Command { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public bool IsWorking { get; set; }
    }
}
