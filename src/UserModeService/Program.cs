using HidService;

namespace UserModeService
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		private static void Main ()
		{
			ServiceBase[] ServicesToRun;
			// Each ServiceBase in this array is hosted by the service control manager in this one
			// process.
			ServicesToRun = new ServiceBase[] { new DriverService () };

			// RunServices blocks until all listed services have stopped, and it only works when
			// the process is started by the service control manager.
			ServiceBase.RunServices (ServicesToRun);
		}
	}
}
