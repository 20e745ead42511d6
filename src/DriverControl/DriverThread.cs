/*
 * Runs a background worker that opens a smart-card driver device for exclusive overlapped I/O and
 * serves the requests the driver posts, relaying them to a single PetpReader. ThreadProc keeps one
 * USERMODE_REQUEST IOCTL pending at a time. Its output buffer receives the driver's next request,
 * and its input buffer carries the answer to the previous one. HandleRequest parses the 12-byte
 * header, connects, disconnects or exchanges CCID messages through the reader, and writes a 4-byte
 * status word plus any payload as that answer. SystemDisconnect, SystemSuspends, SystemResumes and
 * ProcessCardEvent send their own IOCTLs synchronously through DeviceIoControlAndWait, and the
 * suspend and resume pair share the SuspendDisconnected flag.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using NativeApi;
using Logging;
using TcpipCommunication;
namespace DriverControl
{
	class DriverThread: BasicThread
	{
		private string DevicePath;
		private SafeFileHandle DriverHandle;

		private bool SuspendDisconnected; // To differentiate between pure disconnect and suspend disconnect

		public string DeviceName {get {return DevicePath;}}
		public IntPtr DeviceHandle 
		{ 
			get 
			{
				// Gives IntPtr.Zero rather than a raw value once the handle is invalid or has been
				// closed by ThreadProc's cleanup.
				if (DriverHandle.IsInvalid || DriverHandle.IsClosed)
				{
					return IntPtr.Zero;
				}
				return DriverHandle.DangerousGetHandle();
			}
		}
		/// <summary>
		/// Control codes built with SCARD_CTL_CODE from function numbers; the driver must decode
		/// the same numbers for these requests to reach it.
		/// </summary>
		private uint CM_IOCTL_ENCODER_CONNECT = NativeApi.WinApi.SCARD_CTL_CODE(3410);
		private uint CM_IOCTL_ENCODER_DISCONNECT = NativeApi.WinApi.SCARD_CTL_CODE(3411);
		private uint CM_IOCTL_USERMODE_REQUEST = NativeApi.WinApi.SCARD_CTL_CODE(3420);

		private uint CM_IOCTL_ENCODER_START_TRACKING = NativeApi.WinApi.SCARD_CTL_CODE(3421);
		private uint CM_IOCTL_ENCODER_STOP_TRACKING = NativeApi.WinApi.SCARD_CTL_CODE(3422);

		/// <summary>
		/// Error statuses written as the first answer word in the connect path, so the driver can
		/// tell a timeout or a busy encoder from the generic failure status.
		/// </summary>
		public const int COMMUNICATION_TIMEOUT =  unchecked((int)0xC1000005);
		public const int ENCODER_BUSY          =  unchecked((int)0xC1000006);

		/// <summary>
		/// Three 32-bit fields with sequential layout, so Marshal.SizeOf gives 12; HandleRequest
		/// reads them at offsets 0, 4 and 8.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]		
		public class USERMODE_REQUEST_HEADER
		{
			public uint ulRequest;
			public uint ulTimeout;
			public uint ulDataSize;
		}

		enum REQUEST
		{
			DEVICE_TRANSFER					= 0,
			DEVICE_TRANSFER_CONTINUE		= 1,
			DEVICE_CONNECT					= 2,
			DEVICE_DISCONNECT				= 3,
			CARD_NOTIFICATION_ON			= 4,
			CARD_NOTIFICATION_OFF			= 5
		}

		/// <summary>
		/// Size of every unmanaged buffer here and of the CCID reply array; a transfer answer can
		/// hold at most BUFFER_SIZE - 4 payload bytes after the status word.
		/// </summary>
		private const int BUFFER_SIZE = 512;

		/// <summary>
		/// The card-event delegate installed in the constructor makes the reader call
		/// ProcessCardEvent, outside the request loop.
		/// </summary>
		private PetpReader Reader = new PetpReader();

		public DriverThread(string devicePath)
		{			
			DevicePath = devicePath;
			Reader.InstallCardEventDelegate(new CardEventDelegate(this.ProcessCardEvent));
		}

		protected override void ThreadProc()
		{
			Logging.Log.Entry();

			try
			{
				// Share mode None makes the open exclusive, and the overlapped flag lets the
				// request wait be interrupted by StopThread instead of blocking in the driver.
				DriverHandle = WinApi.CreateFile(DevicePath, 
					WinApi.FileAccess.GenericRead | WinApi.FileAccess.GenericWrite, 
					WinApi.FileShare.None, 
					IntPtr.Zero, 
					WinApi.CreationDisposition.OpenExisting, 
					WinApi.FileAttributes.Overlapped, 
					IntPtr.Zero);
				if (DriverHandle.IsInvalid)
				{
					Log.Critical("CreateFile for {0} failed, LastError = {1}", DevicePath, Marshal.GetLastWin32Error());
					throw new ApplicationException("CreateFile failed");
				}
				IntPtr notificationHandle = WinApi.RegisterForDeviceNotifications(NotificationWindowHandle, NotificationWindowType, DriverHandle);

				IntPtr requestBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
				IntPtr responseBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);

				// requestLength starts at 0, so the first IOCTL carries no answer; after each
				// HandleRequest it holds the length of the answer sent with the next call.
				uint requestLength = 0;
				uint responseLength = 0;
				ManualResetEvent DriverRequestSentEvent = new ManualResetEvent(false);
				while (!StopThread.WaitOne(0, false))
				{
					try
					{
						// A fresh overlapped structure per round, bound to the shared event, which
						// is reset first so a signal from the previous round is not taken as
						// completion.
						DeviceIoOverlapped overlapped = new DeviceIoOverlapped();
				
						DriverRequestSentEvent.Reset();
						overlapped.ClearAndSetEvent(DriverRequestSentEvent.SafeWaitHandle.DangerousGetHandle());

						// WaitAny returns 0 for StopThread and 1 for the driver event; the order
						// matters for the check after the wait loop.
						WaitHandle[] eventHandles = {StopThread, DriverRequestSentEvent};
				
						Log.Info2("Calling DeviceIoControl");
						// The driver's request lands in responseBuffer with its size in
						// responseLength, and requestBuffer sends back the previous answer; the
						// two buffers are swapped when passed to HandleRequest.
						bool success = WinApi.DeviceIoControl(DriverHandle, CM_IOCTL_USERMODE_REQUEST, requestBuffer, requestLength, responseBuffer, BUFFER_SIZE, ref responseLength, overlapped.GlobalOverlapped);
						if (!success && Marshal.GetLastWin32Error() == WinApi.ERROR_IO_PENDING) 
						{
							Log.Info2("Waiting for driver request");
							int returnValue;
							do
							{
								returnValue = WaitHandle.WaitAny(eventHandles, 10000, false);
								// Every 10 s without a request, a
								// keep-alive is sent while a session is open. If it fails, the
								// driver is told the encoder is gone.
								if (returnValue == WaitHandle.WaitTimeout)
								{
									if (Reader.Connected)
									{
										Log.Info("Send Keep Alive");																		
										if (!Reader.KeepAlive())
										{
											this.SystemDisconnect();
										}
									}
									else
									{
										Log.Info("No Session");
									}
								}
							} while (returnValue == WaitHandle.WaitTimeout);
							// On stop the pending IOCTL is cancelled so the driver no longer
							// writes into the buffers freed below; the while condition then ends
							// the loop.
							if (returnValue == 0)
							{
								WinApi.CancelIo(DriverHandle);
							}
							else
							{
								Log.Info2("Request received");
								// Waits for completion and yields the byte count of the request
								// the driver placed in responseBuffer.
								success = WinApi.GetOverlappedResult(DriverHandle, overlapped.GlobalOverlapped, ref responseLength, true);
								if (success)
								{
									HandleRequest(responseBuffer, responseLength, requestBuffer, BUFFER_SIZE, ref requestLength);
								}
								else
								{
									Log.Critical("GetOverlappedResult failed, LastError = {0}", Marshal.GetLastWin32Error());
								}
							}
						}
						else if (!success)
						{
							Log.Critical("DeviceIoControl failed, LastError = {0}", Marshal.GetLastWin32Error());
							if (Reader.Connected)
							{
								Log.Info("Reader state: Connected");
							}
							else
							{
								Log.Info("Reader state: Disconnected");
							}
							// Pauses 500 ms so a driver that keeps failing the call does not make
							// the loop spin.
							Thread.Sleep(500);
						}
						else
						{
							Log.Info2("Request received");
							HandleRequest(responseBuffer, responseLength, requestBuffer, BUFFER_SIZE, ref requestLength);
						}                        
					}
					catch (Exception ex)
					{
						Log.Critical("Caught exception: {0}", ex.ToString());
						// Exceptions are told apart only by message text; just "Not connected"
						// makes the driver be told the encoder is gone.
						if (ex.Message == "Not connected")
						{
							Log.Info("SystemDisconnect");
							this.SystemDisconnect();
						}
					} 
				}
		
				// Cleanup runs only after the loop ends normally; a failed open skips straight to
				// the outer catch.
				Marshal.FreeHGlobal(requestBuffer);
				Marshal.FreeHGlobal(responseBuffer);
				DriverRequestSentEvent.Close();
				if (notificationHandle != IntPtr.Zero)
				{
					WinApi.UnregisterDeviceNotification(notificationHandle);
				}
				WinApi.CloseHandle(DriverHandle);
				if (Reader.Connected)
				{
					Reader.Disconnect();
				}
			}
			catch (Exception ex)
			{
				Log.Critical("Caught exception: {0}", ex.ToString());
			} 

			Log.Exit();
		}

		private object CommunicationLock = new object();

		/// <summary>
		/// Parameters are named from the driver's side: request holds what the driver sent, and
		/// response is the answer buffer that ThreadProc sends back on the next IOCTL. Each answer
		/// is a 4-byte status word at offset 0, then any payload. Only this method takes
		/// CommunicationLock here, so concurrent calls run one at a time.
		/// </summary>
		private void HandleRequest(IntPtr request, uint requestLength, IntPtr response, uint responseMaxSize, ref uint responseLength)
		{
			Log.Entry();
			lock(CommunicationLock)
			{
				USERMODE_REQUEST_HEADER requestHeader = new USERMODE_REQUEST_HEADER();
				int requestHeaderSize = Marshal.SizeOf(requestHeader);
				// A request shorter than the 12-byte header throws; ThreadProc's inner catch logs
				// it and the answer buffer is left untouched.
				if (requestLength < requestHeaderSize)
				{
					Log.Critical("Request to small, only {0} bytes", requestLength);
					throw new ApplicationException("Invalid request");
				}
				// The three fields are read at fixed offsets instead of marshaling the class.
				requestHeader.ulRequest = (uint)Marshal.ReadInt32(request, 0);
				requestHeader.ulTimeout = (uint)Marshal.ReadInt32(request, 4);
				requestHeader.ulDataSize = (uint)Marshal.ReadInt32(request, 8);
				Log.Info("Request {0}", requestHeader.ulRequest);
				Log.Info("Timeout {0}", requestHeader.ulTimeout);
				Log.Info("DataSize {0}", requestHeader.ulDataSize);

				byte[] data;
				// The payload is everything after the header; ulDataSize is only logged. Example:
				// requestLength 20 gives an 8-byte data array.
				if (requestLength > requestHeaderSize)
				{
					data = new byte[requestLength - requestHeaderSize];
					Marshal.Copy(new IntPtr(request.ToInt64() + requestHeaderSize), data, 0, (int)requestLength - requestHeaderSize);
					Log.Info("Data", data);
				}
				else
				{
					data = new byte[0];
				}

				switch (requestHeader.ulRequest)
				{
					case (uint)REQUEST.DEVICE_CONNECT:
						try
						{
							Log.Info("REQUEST_DEVICE_CONNECT");
							// A session still open from an earlier connect is closed first, and a
							// failure while closing it is only logged.
							if (Reader.Connected)
							{
								Log.Info("Device still connected -> try to disconnect");
								try
								{
									Reader.Disconnect();
								}
								catch (Exception ex)
								{
									Log.Info("Caught exception during disconnect: {0}", ex.ToString());
								}
							}

							// A new connect request cancels any pending reconnect that
							// SystemResumes would otherwise send after a suspend.
							this.SuspendDisconnected = false;

							// Status 0 with length 4 is set before the address is read. If Connect throws,
							// the catch blocks overwrite only this word, so the driver gets a
							// 4-byte error answer.
							Marshal.WriteInt32(response, 0);
							responseLength = 4;

							// Payload layout is a 4-byte connect-by selector, then UTF-16 address
							// characters. Example: 20 bytes give (20-4)/2 = 8 chars, and a
							// trailing NUL is trimmed to leave 7. With 4 bytes or fewer, SetIpAddr
							// is not called and the reader keeps its earlier address.
							if (data.Length > 4)
							{
								uint connectBy = BitConverter.ToUInt32(data, 0);
								char[] addr = new char[(data.Length - 4)/2];
								Buffer.BlockCopy(data, 4, addr, 0, addr.Length * 2);
								while (addr.Length > 0 && addr[addr.Length - 1] == 0)
								{
									Array.Resize(ref addr, addr.Length - 1);								
								}
								string stringAddr = new string(addr);
								string ipAddrToConnect; 
								if (connectBy == 0)
								{
									// Connect by IP address
									ipAddrToConnect = stringAddr;
								}
								else if (connectBy == 1)
								{
									// Connect by printer name
									PrinterUtil.PortMonUtility pm = new PrinterUtil.PortMonUtility();
									ipAddrToConnect = pm.IPAddressFromPrinterName(stringAddr);
								}
								else
								{
									Log.Critical("Unknown connect by parameter {0}", connectBy);
									throw new ApplicationException("Unknown parameter");								
								}
								Log.Info("IpAddress = {0}", ipAddrToConnect);
								Reader.SetIpAddr(ipAddrToConnect);
							}
							

							// The header timeout serves both as the per-transaction timeout and as
							// the connect timeout.
							Reader.SetTimeout((int)requestHeader.ulTimeout); //Host->Reader transaction timeout
							Reader.ConnectTimeout = (int)requestHeader.ulTimeout;
							// Connect returns the card status used below, and listening and
							// baud-rate setup follow only a successful connect.
							byte cardStatus = Reader.Connect();
							Reader.StartListening();
							Reader.SetMaxBaudrate();

							// The answer grows to 5 bytes; any status other than the two matched
							// keeps the byte written as 0.
							responseLength = 5;
							Marshal.WriteByte(new IntPtr(response.ToInt64() + 4), 0); //Status information 0 = no card, 1 = card insert, 2 = card removed
							if (cardStatus == (byte)PetpReader.Status.CARD_NOT_PRESENT)
							{
								Marshal.WriteByte(new IntPtr(response.ToInt64() + 4), 1);
							}
							else if (cardStatus == (byte)PetpReader.Status.CARD_PRESENT)
							{
								Marshal.WriteByte(new IntPtr(response.ToInt64() + 4), 2);
							}
						
						}
						catch (ApplicationException ex)
						{
							Log.Critical("Caught exception: {0}", ex.ToString());
							// Failures are sorted by message text into timeout, busy or generic
							// status, and the answer length stays 4 because the status byte was
							// never reached.
							if (ex.Message.StartsWith("Timeout"))
							{
								Log.Info("Timeout occured");
								Marshal.WriteInt32(response, COMMUNICATION_TIMEOUT);
							}
							else if (ex.Message == "Session already in porogess")
							{
								Log.Info("Session already in porogess");								
								Marshal.WriteInt32(response, ENCODER_BUSY);
							}
							else
							{
								Marshal.WriteInt32(response, unchecked((int)0xC0000001));
							}
							// A half-opened session is closed so the next connect request starts
							// fresh.
							if (Reader.Connected)
							{
								Log.Info("Device connected -> try to disconnect");
								try
								{
									Reader.Disconnect();
								}
								catch (Exception exDisconnect)
								{
									Log.Info("Caught exception during disconnect: {0}", exDisconnect.ToString());
								}
							}
						}
						catch (Exception ex)
						{
							Log.Critical("Caught exception: {0}", ex.ToString());
							Marshal.WriteInt32(response, unchecked((int)0xC0000001));
							if (Reader.Connected)
							{
								Log.Info("Device connected -> try to disconnect");
								try
								{
									Reader.Disconnect();
								}
								catch (Exception exDisconnect)
								{
									Log.Info("Caught exception during disconnect: {0}", exDisconnect.ToString());
								}
							}
						}
						break;

					case (uint)REQUEST.DEVICE_DISCONNECT:
						try
						{
							Log.Info("REQUEST_DEVICE_DISCONNECT");
							// Success is written first; if Disconnect throws, the catch overwrites
							// only the status word and the length stays 4.
							Marshal.WriteInt32(response, 0);
							responseLength = 4;
							Reader.Disconnect();
						}
						catch (Exception ex)
						{
							Log.Critical("Caught exception: {0}", ex.ToString());
							Marshal.WriteInt32(response, unchecked((int)0xC0000001));
						}
						break;

					case (uint)REQUEST.DEVICE_TRANSFER:
					// TRANSFER sends the payload and reads a reply, and CONTINUE only reads a
					// further reply without sending anything.
					case (uint)REQUEST.DEVICE_TRANSFER_CONTINUE:
						try
						{
							if (requestHeader.ulRequest == (uint)REQUEST.DEVICE_TRANSFER)
							{
								Log.Info("REQUEST_DEVICE_TRANSFER");
							}
							else
							{
								Log.Info("REQUEST_DEVICE_TRANSFER_CONTINUE");
							}							
							// Set before any work so every error path answers with the status word
							// alone.
							responseLength = 4;					
							if (!Reader.Connected)
							{
								Log.Info("Device not connected");
								Marshal.WriteInt32(response, unchecked((int)0xC000009D));
							}
							else
							{								
								Marshal.WriteInt32(response, 0);
								Reader.SetTimeout((int)requestHeader.ulTimeout); //Host->Reader transaction timeout								
								byte[] ccidResponse = new byte[BUFFER_SIZE];

								int responseSize = 0;
								if (requestHeader.ulRequest == (uint)REQUEST.DEVICE_TRANSFER)
								{
									responseSize = Reader.TransceiveCcidMessage(data, ref ccidResponse);
								}
								else
								{
									responseSize = Reader.ReceiveCcidMessage(ref ccidResponse);
								}
								// Replies under 10 bytes are rejected, as are those too big for
								// the array or for the space after the status word. Example: with
								// 512 and 4, up to 508 bytes fit and 509 fails.
								if (responseSize < 10)
								{
									Log.Critical("Ccid reply only {0} bytes", responseSize);
									Marshal.WriteInt32(response, unchecked((int)0xC0000001));
								}
								else if (responseSize > ccidResponse.Length || (uint)responseSize > responseMaxSize - responseLength)
								{
									Log.Critical("Ccid reply of {0} bytes exceeds response buffer", responseSize);
									Marshal.WriteInt32(response, unchecked((int)0xC0000001));
								}
								else
								{
									// The reply goes right after the status word, so the answer
									// length becomes 4 + responseSize.
									Marshal.Copy(ccidResponse, 0, new IntPtr(response.ToInt64() + 4), responseSize);								
									responseLength+= (uint)responseSize;
								}
							}
						}
						catch(ApplicationException ex)
						{
							Log.Critical("Caught exception: {0}", ex.ToString());
							// A closed connection gets the same not-connected status as the
							// Reader.Connected check above.
							if (ex.Message == "Connection closed")
							{
								Log.Info("Device not connected");
								Marshal.WriteInt32(response, unchecked((int)0xC000009D));
							}
							else
							{
								Marshal.WriteInt32(response, unchecked((int)0xC0000001));
							}
						}
						catch (Exception ex)
						{
							Log.Critical("Caught exception: {0}", ex.ToString());
							Marshal.WriteInt32(response, unchecked((int)0xC0000001));
						}
						break;

					default:
						Log.Critical("Unknown request {0}", requestHeader.ulRequest);
						// Answered with an error, so the answer to the previous request is not sent
						// again.
						Marshal.WriteInt32(response, unchecked((int)0xC0000001));
						responseLength = 4;
						break;
				}
			}
			Log.Exit();
		}

		/// <summary>
		/// DeviceIoControl on the handle, which is opened for overlapped I/O: it waits until the
		/// driver has completed the call.
		/// </summary>
		private bool DeviceIoControlAndWait(uint ioControlCode, IntPtr inBuffer, uint inBufferSize, IntPtr outBuffer, uint outBufferSize, ref uint bytesReturned)
		{
			// Each call uses its own overlapped structure and event, separate from the one
			// ThreadProc keeps pending, and the event is disposed only after the wait has
			// returned.
			DeviceIoOverlapped overlapped = new DeviceIoOverlapped();
			using (ManualResetEvent completedEvent = new ManualResetEvent(false))
			{
				overlapped.ClearAndSetEvent(completedEvent.SafeWaitHandle.DangerousGetHandle());
				bool success = WinApi.DeviceIoControl(DriverHandle, ioControlCode, inBuffer, inBufferSize, outBuffer, outBufferSize, ref bytesReturned, overlapped.GlobalOverlapped);
				if (!success && Marshal.GetLastWin32Error() == WinApi.ERROR_IO_PENDING)
				{
					success = WinApi.GetOverlappedResult(DriverHandle, overlapped.GlobalOverlapped, ref bytesReturned, true);
				}
				// The structure must outlive the call, or its finalizer could free it while the
				// driver writes to it.
				GC.KeepAlive(overlapped);
				return success;
			}
		}

		/// <summary>
		/// Tells the driver the encoder is gone, using a 4-byte input value that differs from the
		/// one the suspend and resume calls send. It is called after a failed keep-alive and on a
		/// "Not connected" exception, and the buffers are allocated and freed within each call.
		/// </summary>
		public void SystemDisconnect()
		{
			IntPtr requestBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
			IntPtr responseBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
			uint requestLength = 0;
			uint responseLength = 0;

			Marshal.WriteInt32(requestBuffer, 0x3E8); // Here it's independent of endianess
			requestLength = 4;

			Log.Info("Calling DeviceIoControl");
			bool success = DeviceIoControlAndWait(CM_IOCTL_ENCODER_DISCONNECT, requestBuffer, requestLength, responseBuffer, BUFFER_SIZE, ref responseLength);
			if (!success)
			{
				Log.Critical("DeviceIoControl failed, LastError = {0}", Marshal.GetLastWin32Error());
			}
			else
			{
				Log.Info("DeviceIoControl succeded");
			}

			Marshal.FreeHGlobal(requestBuffer);
			Marshal.FreeHGlobal(responseBuffer);			
		}

		/// <summary>
		/// Does nothing without an open session. Otherwise it sends the disconnect IOCTL and sets
		/// SuspendDisconnected even if that call failed, so SystemResumes will reconnect.
		/// </summary>
		public void SystemSuspends()
		{
			// Here is it called when the system is suspended, we need to send disconnect to the reader
			// But we need to know if system are resumeing from a suspend or hibernation

			if (Reader.Connected)
			{				
				IntPtr requestBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
				IntPtr responseBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
				uint requestLength = 0;
				uint responseLength = 0;

				Marshal.WriteInt32(requestBuffer, 0x2710); // Here it's independent of endianess
				requestLength = 4;

				Log.Info("Calling DeviceIoControl");
				bool success = DeviceIoControlAndWait(CM_IOCTL_ENCODER_DISCONNECT, requestBuffer, requestLength, responseBuffer, BUFFER_SIZE, ref responseLength);
				if (!success)
				{
					Log.Critical("DeviceIoControl failed, LastError = {0}", Marshal.GetLastWin32Error());
				}
				else
				{
					Log.Info("DeviceIoControl succeded");
				}

				Marshal.FreeHGlobal(requestBuffer);
				Marshal.FreeHGlobal(responseBuffer);		
				
				this.SuspendDisconnected = true;
			}
		}

		public void SystemResumes()
		{
			// The flag is cleared before the IOCTL, so a repeated resume does not send a second
			// connect, even if this one fails.
			if (this.SuspendDisconnected)
			{				
				this.SuspendDisconnected = false;

				IntPtr requestBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
				IntPtr responseBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
				uint requestLength = 0;
				uint responseLength = 0;

				Marshal.WriteInt32(requestBuffer, 0x2710); // Here it's independent of endianess
				requestLength = 4;

				Log.Info("Calling DeviceIoControl");
				bool success = DeviceIoControlAndWait(CM_IOCTL_ENCODER_CONNECT, requestBuffer, requestLength, responseBuffer, BUFFER_SIZE, ref responseLength);
				if (!success)
				{
					Log.Critical("DeviceIoControl failed, LastError = {0}", Marshal.GetLastWin32Error());
				}
				else
				{
					Log.Info("DeviceIoControl succeded");
				}

				Marshal.FreeHGlobal(requestBuffer);
				Marshal.FreeHGlobal(responseBuffer);				
			}
		}

		/// <summary>
		/// Called through the reader's delegate. An unknown status throws before any buffer is
		/// allocated, and the tracking IOCTLs send an empty input buffer.
		/// </summary>
		public void ProcessCardEvent(int cardStatus)
		{
			uint request;
			if (cardStatus == (int)PetpReader.Status.CARD_NOT_PRESENT)
			{
				// To stop receiving card events
				request = CM_IOCTL_ENCODER_STOP_TRACKING;				
			}
			else if (cardStatus == (int)PetpReader.Status.CARD_PRESENT)
			{
				// To start receiving card events again
				request = CM_IOCTL_ENCODER_START_TRACKING;
			}
			else
			{
				Log.Critical("Unknown card status: " + cardStatus);
				throw new ApplicationException(String.Format("Unknown card status {0} in ProcessCardEvent", cardStatus));
			}
			IntPtr requestBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
			IntPtr responseBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
			uint requestLength = 0;
			uint responseLength = 0;
            
			Log.Info("Calling DeviceIoControl");
			bool success = DeviceIoControlAndWait(request, requestBuffer, requestLength, responseBuffer, BUFFER_SIZE, ref responseLength);
			if (!success)
			{
				Log.Critical("DeviceIoControl failed, LastError = {0}", Marshal.GetLastWin32Error());
			}
			else
			{
				Log.Info("DeviceIoControl succeded");
			}

			Marshal.FreeHGlobal(requestBuffer);
			Marshal.FreeHGlobal(responseBuffer);
		}
	}
}
