// Stand-in for the device (the controller), firmware part: the upload session (FWS with the PIN,
// FWC chunks in sequence, the empty FWC that ends it, the all-zero chunk 0 that cancels it) and the
// reboot into the new image, whose first three bytes are its version (major, minor, build) as R22
// then reports it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE;

namespace Stubs
{
    public partial class SimulatedController
    {
        /// <summary>The image received in the open firmware session; null while none is open.</summary>
        public List<byte> Upload;

        /// <summary>The last image uploaded whole.</summary>
        public byte[] Image;

        /// <summary>How long the reboot after an upload keeps the controller out of range.</summary>
        public int RebootMs = 1000;

        int _nextChunk;

        partial void AddFirmwareCommands()
        {
            Handlers["FWS"] = payload =>
            {
                if (Upload != null)
                {
                    return Err(ControllerError.AlreadyStarted);
                }
                // An empty tank is a low-level alarm that clearing does not resolve.
                if (Status == ControllerState.Alarm || LowLevelEnabled && LowLevel == 0)
                {
                    return Err(ControllerError.UnresolvedAlarmPresent);
                }
                if (!PinAccepted(payload))
                {
                    return Err(ControllerError.InvalidPin);
                }
                Upload = new List<byte>();
                _nextChunk = 0;
                return Ok();
            };
            Handlers["FWC"] = payload =>
            {
                if (Upload == null)
                {
                    return Err(ControllerError.UpdateNotStarted);
                }
                if (payload.Length == 0)
                {
                    Image = Upload.ToArray();
                    Upload = null;
                    _ = Reboot();
                    return Ok();
                }
                if (payload.Length == 130 && payload.All(x => x == 0))
                {
                    Upload = null;
                    return Ok();
                }
                if (BitConverter.ToUInt16(payload, 0) != _nextChunk)
                {
                    return Err(ControllerError.SequenceError);
                }
                Upload.AddRange(payload.Skip(2));
                _nextChunk++;
                return Ok();
            };
        }

        /// <summary>Once the answer has gone out: the link drops, and the controller comes back running the image.</summary>
        async Task Reboot()
        {
            var adapter = ((StubBluetoothLE)CrossBluetoothLE.Current).Adapter;
            await Task.Delay(100);
            adapter.RemoveDevice(this);
            await Task.Delay(RebootMs);
            Firmware = Image.Take(3).ToArray();
            adapter.AddDevice(this);
        }
    }
}
