using System;
using DriverControl;
using HidService;
using NativeApi;

namespace UserModeService
{
	/// <summary>
	/// The service: it serves every present interface of the driver through EnumDriverThread and
	/// passes device and power events on to it.
	/// </summary>
	[Service("SmartCardEncoderRelay",
		DisplayName = "Smart Card Encoder Relay",
		Description = "Relays the requests of the smart-card reader driver over TCP/IP to the card encoder in a printer.",
		ServiceStartType = ServiceStartType.AutoStart,
		ServiceControls = ServiceControls.StartAndStop | ServiceControls.Shutdown | ServiceControls.AcceptPowerevent)]
	class DriverService : ServiceBase
	{
		private EnumDriverThread EnumThread = new EnumDriverThread();

		protected override void Start()
		{
			Logging.Log.Entry();
			Logging.Log.EnableEventLog("Application", ServiceAttribute.DisplayName);
			EnumThread.SetNotificationData(ServiceStatusHandle, WinApi.DEVICE_NOTIFY_SERVICE_HANDLE);
			EnumThread.Start();
			Logging.Log.Exit();
		}

		protected override void Stop()
		{
			Logging.Log.Entry();
			EnumThread.Stop();
			Logging.Log.DisableEventLog();
			Logging.Log.Exit();
		}

		protected override void DeviceEvent(uint eventType, IntPtr eventData)
		{
			EnumThread.DeviceEventNotify(eventType, eventData);
		}

		protected override void PowerEvent(uint eventType)
		{
			EnumThread.PowerEventNotify(eventType);
		}
	}
}
