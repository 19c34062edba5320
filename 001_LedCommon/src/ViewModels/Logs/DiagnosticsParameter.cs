/*
 * Navigation parameter that names a device for the diagnostics screen by id, address and name. The
 * device service is skipped in JSON, so a saved copy restores only these fields.
 */
using System;
using Led.Common.Interfaces;
using Newtonsoft.Json;

namespace Led.Common.ViewModels.Logs
{
	public class DiagnosticsParameter
	{

		public DiagnosticsParameter(IDeviceService deviceService)
		{
			DeviceService = deviceService;
		}

		public Guid DeviceId { get; set; }

		public string DeviceAddress { get; set; }

		public string DeviceName { get; set; }

		[JsonIgnore]
		public IDeviceService DeviceService { get; set; }
	}
}
