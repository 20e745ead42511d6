/*
 * Keeps one DriverThread worker running for each present device interface of the class in
 * DriverInterfaceGuid. ThreadProc lists the present interfaces through EnumDrivers, stops workers
 * whose device path is gone, starts workers for new paths, then sleeps until StopThread or
 * EnumEvent is signalled. DeviceEventNotify sets EnumEvent when an arrival or removal matches the
 * class, and stops the worker whose handle is queried for removal; PowerEventNotify passes suspend
 * and resume to every worker. DriverList is shared by these methods and is locked wherever it is
 * read or changed. When the loop ends, notifications are unregistered and all workers are stopped.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;
using NativeApi;

namespace DriverControl
{
	internal class EnumDriverThread: BasicThread
	{
		/// <summary>
		/// One GUID serves three purposes: registering for notifications, enumerating interfaces
		/// with SetupDi, and matching broadcast events.
		/// </summary>
		public Guid DriverInterfaceGuid = new Guid("{4D6B50C9-2AC6-4D28-AAC8-0F26EE315471}");
		/// <summary>
		/// Holds DriverThread objects, one per device path; lock it before any access.
		/// </summary>
		public ArrayList DriverList = new ArrayList();

		private const UInt32 PBT_APMRESUMEAUTOMATIC = 0x12;

		private IntPtr INVALID_HANDLE_VALUE = (IntPtr)(-1);
		/// <summary>
		/// Several Set calls made before the next wait collapse into one pass, which is enough
		/// because each pass lists every device again.
		/// </summary>
		private AutoResetEvent EnumEvent = new AutoResetEvent(false);

		public void TriggerEnumeration()
		{
			//Trigger the an enumeration and the creation/deletion of 
			//driver controling threads
			EnumEvent.Set();
		}

		protected override void ThreadProc()
		{
			Logging.Log.Entry();

			uint NumOfDrivers = 0;
			uint NumOfDriversOld = 0;

			// The first pass enumerates anyway, so a trigger from before the thread ran is
			// dropped.
			EnumEvent.Reset();

			// WaitAny returns the lowest signalled index, so a stop request wins over an
			// enumeration trigger when both are set.
			WaitHandle [] Events = new WaitHandle [2];
			Events[0] = StopThread;
			Events[1] = EnumEvent;

			// The returned handle is checked against zero and released only after the loop exits.
			IntPtr hDevNotify = WinApi.RegisterForDeviceNotifications(NotificationWindowHandle, 
																	  NotificationWindowType, 
																	  DriverInterfaceGuid);

			int evIndex;
			while (true)
			{
				// Built anew on each pass; paths matched to running workers are removed from it,
				// so what remains needs new workers.
				ArrayList DriverDevicePresentList = new ArrayList();

				try
				{
					NumOfDrivers = EnumDrivers(ref DriverDevicePresentList);
				}
				catch (Exception)
				{
					// A failed pass ends the thread, after the cleanup below.
					break;
				}
				if (NumOfDrivers != NumOfDriversOld)
				{
					Logging.Log.Info("Number of drivers changed, now {0} drivers", NumOfDrivers);
					NumOfDriversOld = NumOfDrivers;
				}

				//This is a common lock for all classes on this thread!!!
				//Always lock the DriverDriverList object if needed from
				//some other thread
				lock (DriverList)
				{
					//Check if a driver has been removed
					for (int i = 0; i < DriverList.Count; i++)
					{
						DriverThread driver = (DriverThread)DriverList[i];
						bool found = false;
						for (int ii = 0; ii < DriverDevicePresentList.Count; ii++)
						{
							// Ordinal string match on the device path. With workers for A and C
							// and present paths A and B, A is removed from the list, C's worker is
							// stopped, and B is left for a new worker.
							if (driver.DeviceName == (string)DriverDevicePresentList[ii])
							{
								//Driver already present no action needed, 
								//remove from list
								DriverDevicePresentList.RemoveAt(ii);
								found = true;
								break;
							}
						}
						if (!found)
						{
							Logging.Log.Info("Stopping driver thread for {0}", driver.DeviceName);
							driver.Stop();
							DriverList.RemoveAt(i);
							// RemoveAt shifts later entries down, so the index is stepped back to
							// avoid skipping one.
							i--;
						}
					}
					//Start a new driver thread, for all drivers not in the list
					//of present drivers
					for (int i = 0; i < DriverDevicePresentList.Count; i++)
					{
						DriverThread driver = new DriverThread((string)DriverDevicePresentList[i]);
						// Each new worker gets the same notification window before it is started.
						driver.SetNotificationData(NotificationWindowHandle, 
												   NotificationWindowType);
						Logging.Log.Info("Starting driver thread for {0}", driver.DeviceName);
						driver.Start();
						DriverList.Add(driver);
					}
				}

				evIndex = WaitHandle.WaitAny(Events);
				Logging.Log.Info("Event ({0})occured", evIndex);

				if (evIndex == 0)
				{
					//End of thread
					break;
				}
			}
			if (hDevNotify != IntPtr.Zero)
			{
				WinApi.UnregisterDeviceNotification(hDevNotify);
			}
			// Workers are stopped before the list is cleared, so no worker is left running without
			// a reference.
			lock (DriverList)
			{
				for (int i = 0; i < DriverList.Count; i++)
				{
					DriverThread driver = (DriverThread)DriverList[i];
					Logging.Log.Info("Stopping driver thread for {0}", driver.DeviceName);
					driver.Stop();
				}
				DriverList.Clear();
			}
			Logging.Log.Exit();
		}

		/// <summary>
		/// The counter i is both the interface index passed to SetupDiEnumDeviceInterfaces and the
		/// returned count; the loop ends when that call returns false, and the last error is
		/// logged.
		/// </summary>
		private uint EnumDrivers(ref ArrayList DevicePathList)
		{
			IntPtr hDevInfo = WinApi.SetupDiGetClassDevs( ref DriverInterfaceGuid,
											   IntPtr.Zero,
											   IntPtr.Zero,
											   WinApi.DIGCF_PRESENT |
											   WinApi.DIGCF_INTERFACEDEVICE);
			// A failed class lookup throws, which ends this thread's procedure once it has stopped
			// its workers.
			if (hDevInfo == INVALID_HANDLE_VALUE)
			{
				Logging.Log.Critical("SetupDiGetClassDevs returned INVALID_HANDLE_VALUE, LastError = {0}", Marshal.GetLastWin32Error());
				throw new ApplicationException("SetupDiGetClassDevs failed");
			}

			WinApi.SP_DEVICE_INTERFACE_DATA devInterfaceData = new WinApi.SP_DEVICE_INTERFACE_DATA();
			devInterfaceData.cbSize = (UInt32)System.Runtime.InteropServices.Marshal.SizeOf(devInterfaceData);
			UInt32 i = 0;
			while (WinApi.SetupDiEnumDeviceInterfaces(hDevInfo, 
				                                      IntPtr.Zero, 
													  ref DriverInterfaceGuid,
													  i, 
													  ref devInterfaceData))
			{
				WinApi.SP_DEVICE_INTERFACE_DETAIL_DATA devInterfaceDetailData = new WinApi.SP_DEVICE_INTERFACE_DETAIL_DATA();
                // cbSize must give the size of the native fixed part, not the managed struct: 8 on
                // a 64-bit architecture, otherwise 4 plus the char size, for example 6 with 2-byte
                // chars.
                if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").Contains("64"))
                {
                    devInterfaceDetailData.cbSize = 8;
                }
                else
                {
				    devInterfaceDetailData.cbSize = 4 + (UInt32)Marshal.SystemDefaultCharSize;
                }
				UInt32 nRequiredSize = 0;
				// Room for 256 characters, 512 bytes with 2-byte chars; a longer path makes the
				// call fail.
				UInt32 nBytes = 256 * (UInt32)Marshal.SystemDefaultCharSize;

				if (!WinApi.SetupDiGetDeviceInterfaceDetail(hDevInfo, 
					                                        ref devInterfaceData, 
					                                        ref devInterfaceDetailData, 
					                                        nBytes, 
															out nRequiredSize, 
															IntPtr.Zero))
				{
					Logging.Log.Critical("SetupDiGetDeviceInterfaceDetail returned false, LastError = {0}", Marshal.GetLastWin32Error());
					// The device info list is released before throwing, so the failure does not
					// leak it.
					WinApi.SetupDiDestroyDeviceInfoList(hDevInfo);
					throw new ApplicationException("SetupDiGetDeviceInterfaceDetail failed");
				}

				Logging.Log.Info2("Interface found, DevicePath = {0}", devInterfaceDetailData.DevicePath);

				DevicePathList.Add(devInterfaceDetailData.DevicePath);

				++i;
			}

			Logging.Log.Info2("SetupDiEnumDeviceInterfaces, LastError = {0}", Marshal.GetLastWin32Error());
			WinApi.SetupDiDestroyDeviceInfoList(hDevInfo);

			return i;
		}

		/// <summary>
		/// Handles device broadcast events; a matching arrival or removal only signals the thread,
		/// while a query-remove stops the matching worker directly.
		/// </summary>
		public void DeviceEventNotify(UInt32 EventType, IntPtr EventData)
		{
			Logging.Log.Entry();

			Logging.Log.Info2("EventType {0}", EventType);
			switch (EventType)
			{
				case WinApi.DBT_DEVICEARRIVAL:
				case WinApi.DBT_DEVICEREMOVECOMPLETE:
				{
					// The 32-bit value at offset 4 follows the header's size field and holds the
					// broadcast type, which picks the structure to marshal.
					int bType = Marshal.ReadInt32(EventData, 4);
					if (bType == WinApi.DBT_DEVTYP_DEVICEINTERFACE)
					{
						WinApi.DEV_BROADCAST_DEVICEINTERFACE DevBroadcastDeviceInterface = (WinApi.DEV_BROADCAST_DEVICEINTERFACE)
							Marshal.PtrToStructure(EventData, typeof(WinApi.DEV_BROADCAST_DEVICEINTERFACE));
						Logging.Log.Info("devBroadcastDeviceInterface.dbcc_classguid {0}", DevBroadcastDeviceInterface.dbcc_classguid); 
						Logging.Log.Info("devBroadcastDeviceInterface.dbcc_name {0}", DevBroadcastDeviceInterface.dbcc_name);

						if (DevBroadcastDeviceInterface.dbcc_classguid == DriverInterfaceGuid)
						{
							TriggerEnumeration();
						}
					}
					break;
				}
				case WinApi.DBT_DEVICEQUERYREMOVE:
				{
					int bType = Marshal.ReadInt32(EventData, 4);
					if (bType == WinApi.DBT_DEVTYP_HANDLE)
					{
						WinApi.DEV_BROADCAST_HANDLE DevBroadcastHandle = (WinApi.DEV_BROADCAST_HANDLE)
							Marshal.PtrToStructure(EventData, typeof(WinApi.DEV_BROADCAST_HANDLE));
						Logging.Log.Info2("devBroadcastHandle.dbch_handle {0}",DevBroadcastHandle.dbch_handle); 

						// Workers are touched only while the enumeration thread runs, because
						// after it ends the list has already been cleared.
						if (IsAlive)
						{
							lock (DriverList)
							{
								//Check if a driver has been asked to give up its handle
								for (int i = 0; i < DriverList.Count; i++)
								{
									DriverThread driver = (DriverThread)DriverList[i];
									// Only the worker holding the queried handle is stopped, and
									// removed from the list, so that the next enumeration starts a
									// new one if the removal is cancelled.
									if (driver.DeviceHandle == DevBroadcastHandle.dbch_handle)
									{
										Logging.Log.Info("Stopping driver thread for {0}", driver.DeviceName);
										driver.Stop();
										// The loop exits right after removal, so the index needs
										// no adjustment.
										DriverList.RemoveAt(i);
										break;
									}
								}
							}
						}
					}
					break;
				}
			}
			Logging.Log.Exit();
		}

		/// <summary>
		/// Forwards suspend and both resume kinds to every worker under the list lock; other event
		/// types are only logged.
		/// </summary>
		public void PowerEventNotify(UInt32 EventType)
		{
			Logging.Log.Entry();
			Logging.Log.Info("EventType {0}", EventType);
			switch (EventType)
			{
				case WinApi.PBT_APMSUSPEND:	//Power management event
					Logging.Log.Info("PBT_APMSUSPEND received");
					if (IsAlive)
					{
						lock (DriverList)
						{
							//Tell all driver that the system suspends
							for (int i = 0; i < DriverList.Count; i++)
							{
								DriverThread driver = (DriverThread)DriverList[i];
								driver.SystemSuspends();
							}
						}
					}
					break;
				case WinApi.PBT_APMRESUMESUSPEND:	//Power management event
				case PBT_APMRESUMEAUTOMATIC:
					Logging.Log.Info("PBT_APMRESUME... received");
					if (IsAlive)
					{
						lock (DriverList)
						{
							//Tell all driver that the system has resumed
							for (int i = 0; i < DriverList.Count; i++)
							{
								DriverThread driver = (DriverThread)DriverList[i];
								driver.SystemResumes();
							}
						}
					}
					break;
			}
			Logging.Log.Exit();
		}
	}
}
