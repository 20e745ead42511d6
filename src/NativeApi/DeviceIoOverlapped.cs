using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace NativeApi
{
	/// <summary>
	/// A Windows OVERLAPPED structure in unmanaged memory, for DeviceIoControl calls that stay
	/// pending until the driver completes them.
	/// </summary>
	internal class DeviceIoOverlapped
	{
		private static readonly int Size = Marshal.SizeOf(typeof(NativeOverlapped));

		/// <summary>
		/// The address of the OVERLAPPED structure.
		/// </summary>
		public IntPtr GlobalOverlapped { get; private set; }

		public DeviceIoOverlapped()
		{
			GlobalOverlapped = Marshal.AllocHGlobal(Size);
		}

		~DeviceIoOverlapped()
		{
			Marshal.FreeHGlobal(GlobalOverlapped);
		}

		/// <summary>
		/// Clears the structure and sets the event that is signalled on completion.
		/// </summary>
		public void ClearAndSetEvent(IntPtr hEvent)
		{
			NativeOverlapped overlapped = new NativeOverlapped();
			overlapped.EventHandle = hEvent;
			Marshal.StructureToPtr(overlapped, GlobalOverlapped, false);
		}
	}
}
