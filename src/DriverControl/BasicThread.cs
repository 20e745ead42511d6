using System;
using System.Threading;

namespace DriverControl
{
	/// <summary>
	/// A worker thread that runs ThreadProc until StopThread is signalled, and carries the
	/// recipient that device notifications are registered for.
	/// </summary>
	internal abstract class BasicThread
	{
		protected ManualResetEvent StopThread = new ManualResetEvent(false);
		protected IntPtr NotificationWindowHandle = IntPtr.Zero;
		protected uint NotificationWindowType = 0;
		private Thread WorkerThread;

		protected abstract void ThreadProc();

		public bool IsAlive { get { return WorkerThread != null && WorkerThread.IsAlive; } }

		/// <summary>
		/// Sets the recipient handle and its DEVICE_NOTIFY_* type for RegisterDeviceNotification.
		/// </summary>
		public void SetNotificationData(IntPtr handle, uint type)
		{
			Logging.Log.Entry();
			NotificationWindowHandle = handle;
			NotificationWindowType = type;
			Logging.Log.Exit();
		}

		public void Start()
		{
			Logging.Log.Entry();
			StopThread.Reset();
			WorkerThread = new Thread(new ThreadStart(ThreadProc));
			WorkerThread.Start();
			Logging.Log.Exit();
		}

		/// <summary>
		/// Signals StopThread and waits until the thread has ended.
		/// </summary>
		public void Stop()
		{
			Logging.Log.Entry();
			StopThread.Set();
			if (WorkerThread != null)
			{
				WorkerThread.Join();
			}
			Logging.Log.Exit();
		}
	}
}
