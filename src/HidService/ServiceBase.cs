using System;
using System.Runtime.InteropServices;
using Logging;
using NativeApi;

namespace HidService
{
	/// <summary>
	/// A service hosted by the service control manager: ServiceMain registers the control handler,
	/// reports the service's states and passes start, stop, shutdown, power and device events on.
	/// </summary>
	public abstract class ServiceBase
	{
		// Kept in fields so that the delegates handed to native code are not collected.
		private WinApi.ServiceMainFunction ServiceMainDelegate;
		private WinApi.ServiceControlHandlerEx ControlHandlerDelegate;
		private WinApi.SERVICE_STATUS Status = new WinApi.SERVICE_STATUS();

		/// <summary>
		/// The handle that RegisterServiceCtrlHandlerEx returned, also the recipient of the
		/// service's device notifications.
		/// </summary>
		protected IntPtr ServiceStatusHandle = IntPtr.Zero;

		protected ServiceBase()
		{
			ServiceMainDelegate = new WinApi.ServiceMainFunction(ServiceMain);
			ControlHandlerDelegate = new WinApi.ServiceControlHandlerEx(ControlHandler);
		}

		public ServiceAttribute ServiceAttribute
		{
			get { return (ServiceAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ServiceAttribute)); }
		}

		/// <summary>
		/// Hands the services to the service control manager; returns when all have stopped.
		/// </summary>
		public static void RunServices(ServiceBase[] services)
		{
			Log.Entry();
			WinApi.SERVICE_TABLE_ENTRY[] table = new WinApi.SERVICE_TABLE_ENTRY[services.Length + 1];
			for (int i = 0; i < services.Length; i++)
			{
				table[i].lpServiceName = services[i].ServiceAttribute.Name;
				table[i].lpServiceProc = services[i].ServiceMainDelegate;
			}
			if (!WinApi.StartServiceCtrlDispatcher(table))
			{
				Log.Critical("StartServiceCtrlDispatcher failed, LastError = {0}", Marshal.GetLastWin32Error());
			}
			Log.Exit();
		}

		protected abstract void Start();

		protected abstract void Stop();

		protected virtual void PowerEvent(uint eventType)
		{
		}

		protected virtual void DeviceEvent(uint eventType, IntPtr eventData)
		{
		}

		private void ServiceMain(int argc, IntPtr argv)
		{
			Log.Entry();
			ServiceStatusHandle = WinApi.RegisterServiceCtrlHandlerEx(ServiceAttribute.Name, ControlHandlerDelegate, IntPtr.Zero);
			if (ServiceStatusHandle == IntPtr.Zero)
			{
				Log.Critical("RegisterServiceCtrlHandlerEx failed, LastError = {0}", Marshal.GetLastWin32Error());
				return;
			}
			Status.dwServiceType = (uint)ServiceType.OwnProcess;
			ReportStatus(WinApi.SERVICE_START_PENDING);
			try
			{
				Start();
				ReportStatus(WinApi.SERVICE_RUNNING);
			}
			catch (Exception ex)
			{
				Log.Critical("Caught exception: {0}", ex.ToString());
				ReportStatus(WinApi.SERVICE_STOPPED);
			}
			Log.Exit();
		}

		private uint ControlHandler(uint control, uint eventType, IntPtr eventData, IntPtr context)
		{
			Log.Entry();
			uint result = WinApi.NO_ERROR;
			switch (control)
			{
				case WinApi.SERVICE_CONTROL_STOP:
				case WinApi.SERVICE_CONTROL_SHUTDOWN:
					ReportStatus(WinApi.SERVICE_STOP_PENDING);
					Stop();
					ReportStatus(WinApi.SERVICE_STOPPED);
					break;
				case WinApi.SERVICE_CONTROL_POWEREVENT:
					PowerEvent(eventType);
					break;
				case WinApi.SERVICE_CONTROL_DEVICEEVENT:
					DeviceEvent(eventType, eventData);
					break;
				case WinApi.SERVICE_CONTROL_INTERROGATE:
					ReportStatus(Status.dwCurrentState);
					break;
				default:
					result = WinApi.ERROR_CALL_NOT_IMPLEMENTED;
					break;
			}
			Log.Exit();
			return result;
		}

		private void ReportStatus(uint state)
		{
			Status.dwCurrentState = state;
			// No control is accepted while the service starts.
			Status.dwControlsAccepted = (state == WinApi.SERVICE_START_PENDING) ? 0 : (uint)ServiceAttribute.ServiceControls;
			if (!WinApi.SetServiceStatus(ServiceStatusHandle, ref Status))
			{
				Log.Critical("SetServiceStatus failed, LastError = {0}", Marshal.GetLastWin32Error());
			}
		}
	}
}
