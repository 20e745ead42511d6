using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NativeApi
{
	/// <summary>
	/// Constants, structures and helpers of the Windows API that the service uses. The calls
	/// themselves are declared in WinApi.DllImport.cs.
	/// </summary>
	internal static partial class WinApi
	{
		public const int ERROR_IO_PENDING = 997;

		private const uint FILE_DEVICE_SMARTCARD = 0x31;
		private const uint METHOD_BUFFERED = 0;
		private const uint FILE_ANY_ACCESS = 0;

		/// <summary>
		/// The smart-card IOCTL code of a function number, as winsmcrd.h defines it.
		/// </summary>
		public static uint SCARD_CTL_CODE(uint code)
		{
			return (FILE_DEVICE_SMARTCARD << 16) | (FILE_ANY_ACCESS << 14) | (code << 2) | METHOD_BUFFERED;
		}

		[Flags]
		public enum FileAccess : uint
		{
			GenericRead = 0x80000000,
			GenericWrite = 0x40000000
		}

		[Flags]
		public enum FileShare : uint
		{
			None = 0x00000000
		}

		public enum CreationDisposition : uint
		{
			OpenExisting = 3
		}

		[Flags]
		public enum FileAttributes : uint
		{
			Overlapped = 0x40000000
		}

		public const uint DIGCF_PRESENT = 0x00000002;
		public const uint DIGCF_INTERFACEDEVICE = 0x00000010;

		[StructLayout(LayoutKind.Sequential)]
		public struct SP_DEVICE_INTERFACE_DATA
		{
			public UInt32 cbSize;
			public Guid InterfaceClassGuid;
			public UInt32 Flags;
			public IntPtr Reserved;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SP_DEVICE_INTERFACE_DETAIL_DATA
		{
			public UInt32 cbSize;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string DevicePath;
		}

		public const uint DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;

		public const uint DBT_DEVICEARRIVAL = 0x8000;
		public const uint DBT_DEVICEQUERYREMOVE = 0x8001;
		public const uint DBT_DEVICEREMOVECOMPLETE = 0x8004;
		public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
		public const int DBT_DEVTYP_HANDLE = 0x00000006;

		public const uint PBT_APMSUSPEND = 0x0004;
		public const uint PBT_APMRESUMESUSPEND = 0x0007;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public int dbcc_size;
			public int dbcc_devicetype;
			public int dbcc_reserved;
			public Guid dbcc_classguid;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
			public string dbcc_name;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct DEV_BROADCAST_HANDLE
		{
			public int dbch_size;
			public int dbch_devicetype;
			public int dbch_reserved;
			public IntPtr dbch_handle;
			public IntPtr dbch_hdevnotify;
			public Guid dbch_eventguid;
			public int dbch_nameoffset;
			public byte dbch_data;
		}

		/// <summary>
		/// Registers the recipient for arrivals and removals of the interfaces of a device class.
		/// </summary>
		public static IntPtr RegisterForDeviceNotifications(IntPtr hRecipient, uint flags, Guid interfaceClassGuid)
		{
			DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
			filter.dbcc_size = Marshal.SizeOf(filter);
			filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
			filter.dbcc_classguid = interfaceClassGuid;
			return RegisterDeviceNotificationFilter(hRecipient, flags, filter, filter.dbcc_size);
		}

		/// <summary>
		/// Registers the recipient for the removal queries of the device that a handle is open on.
		/// </summary>
		public static IntPtr RegisterForDeviceNotifications(IntPtr hRecipient, uint flags, SafeFileHandle handle)
		{
			DEV_BROADCAST_HANDLE filter = new DEV_BROADCAST_HANDLE();
			filter.dbch_size = Marshal.SizeOf(filter);
			filter.dbch_devicetype = DBT_DEVTYP_HANDLE;
			filter.dbch_handle = handle.DangerousGetHandle();
			return RegisterDeviceNotificationFilter(hRecipient, flags, filter, filter.dbch_size);
		}

		private static IntPtr RegisterDeviceNotificationFilter(IntPtr hRecipient, uint flags, object filter, int size)
		{
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(filter, buffer, false);
				return RegisterDeviceNotification(hRecipient, buffer, flags);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		public const uint SERVICE_STOPPED = 0x00000001;
		public const uint SERVICE_START_PENDING = 0x00000002;
		public const uint SERVICE_STOP_PENDING = 0x00000003;
		public const uint SERVICE_RUNNING = 0x00000004;

		public const uint SERVICE_CONTROL_STOP = 0x00000001;
		public const uint SERVICE_CONTROL_INTERROGATE = 0x00000004;
		public const uint SERVICE_CONTROL_SHUTDOWN = 0x00000005;
		public const uint SERVICE_CONTROL_DEVICEEVENT = 0x0000000B;
		public const uint SERVICE_CONTROL_POWEREVENT = 0x0000000D;

		public const uint NO_ERROR = 0;
		public const uint ERROR_CALL_NOT_IMPLEMENTED = 120;

		[StructLayout(LayoutKind.Sequential)]
		public struct SERVICE_STATUS
		{
			public uint dwServiceType;
			public uint dwCurrentState;
			public uint dwControlsAccepted;
			public uint dwWin32ExitCode;
			public uint dwServiceSpecificExitCode;
			public uint dwCheckPoint;
			public uint dwWaitHint;
		}

		public delegate void ServiceMainFunction(int argc, IntPtr argv);

		public delegate uint ServiceControlHandlerEx(uint control, uint eventType, IntPtr eventData, IntPtr context);

		/// <summary>
		/// One entry of the table given to StartServiceCtrlDispatcher; the table ends with an
		/// empty entry.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SERVICE_TABLE_ENTRY
		{
			public string lpServiceName;
			public ServiceMainFunction lpServiceProc;
		}
	}
}
