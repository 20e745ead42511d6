using System;

namespace HidService
{
	/// <summary>
	/// Access flags for setting access to services
	/// </summary>
	public enum ServiceAccessType : uint
	{
		/// <summary>
		/// Required to call the QueryServiceConfig and QueryServiceConfig2 functions to query the service configuration.
		/// </summary>
		QueryConfig = 0x00000001,

		/// <summary>
		/// Required to call the ChangeServiceConfig or ChangeServiceConfig2  function to change the service configuration. 
		/// Because this grants the caller the right to change the executable file that the system runs, it should be granted only to administrators.
		/// </summary>
		ChangeConfig = 0x00000002,

		/// <summary>
		/// Required to call the QueryServiceStatusEx function to ask the service control manager about the status of the service.
		/// </summary>
		QueryStatus = 0x00000004,

		/// <summary>
		/// Required to call the EnumDependentServices function to enumerate all the services dependent on the service.
		/// </summary>
		EnumerateDependents = 0x00000008,

		/// <summary>
		/// Required to call the StartService function to start the service.
		/// </summary>
		Start = 0x00000010,

		/// <summary>
		/// Required to call the ControlService function to stop the service.
		/// </summary>
		Stop = 0x00000020,

		/// <summary>
		/// Required to call the ControlService function to pause or continue the service.
		/// </summary>
		PauseContinue = 0x00000040,

		/// <summary>
		/// Required to call the ControlService function to ask the service to report its status immediately.
		/// </summary>
		Interrogate = 0x00000080,

		/// <summary>
		/// Required to call the ControlService function to specify a user-defined control code.
		/// </summary>
		UserDefinedControl = 0x00000100,

		/// <summary>
		/// Includes STANDARD_RIGHTS_REQUIRED in addition to all access rights in this table.
		/// </summary>
		AllAccess = 0x000F0000 |
			QueryConfig | 
			ChangeConfig | 
			QueryStatus | 
			EnumerateDependents | 
			Start | 
			Stop | 
			PauseContinue | 
			Interrogate | 
			UserDefinedControl
	}

	/// <summary>
	/// State of a service
	/// </summary>
	public enum ServiceState : byte
	{
		/// <summary>
		/// Running
		/// </summary>
		Running = 0,
		/// <summary>
		/// Stopped
		/// </summary>
		Stopped,
		/// <summary>
		/// Paused
		/// </summary>
		Paused,
		/// <summary>
		/// Shutting down
		/// </summary>
		ShuttingDown,
		/// <summary>
		/// Interrogating
		/// </summary>
		Interrogating
	}

	/// <summary>
	/// Types of services, these can be combined with their group designators.
	/// </summary>
	public enum ServiceType:uint 
	{
		/// <summary>
		/// Driver types and process types are separate bits that can be combined with the
		/// interactive flag.
		/// </summary>
		KernelDriver = 0x00000001,
		FileSystemDriver = 0x00000002,
		OwnProcess = 0x00000010,
		ShareProcess = 0x00000020,
		/// <summary>
		/// Default means a service running in its own process.
		/// </summary>
		Default = OwnProcess,
		/// <summary>
		/// 0x100 lets the service interact with the desktop and is combined with a process type.
		/// </summary>
		InteractiveProcessOwn = OwnProcess | 0x00000100,
		InteractiveProcessShare = ShareProcess | 0x00000100,
		/// <summary>
		/// All bits set marks a field to leave unchanged when changing a service's configuration.
		/// </summary>
		NoChange = 0xFFFFFFFF
	}

	/// <summary>
	/// Flags to communicate how the service will behave during start and run time.
	/// </summary>
	[Flags]
	public enum ServiceControls:int {
		/// <summary>
		/// Accepts the capability to start and stop
		/// </summary>
		StartAndStop = 0x00000001,
		/// <summary>
		/// Accepts the capability to pause and continue
		/// </summary>
		PauseAndContinue = 0x00000002,
		/// <summary>
		/// Accepts the capability to be shutdown
		/// </summary>
		Shutdown         = 0x00000004,
		/// <summary>
		/// Accepts the capability to deal with power events
		/// </summary>
		AcceptPowerevent = 0x00000040,
		/// <summary>
		/// Default use of controls, e.g. StartAndStop | PauseAndContinue
		/// </summary>
		Default = StartAndStop | PauseAndContinue
	}
	/// <summary>
	/// Flags how the system should manage service errors
	/// </summary>
	public enum ServiceErrorControl:uint {
		/// <summary>
		/// Values 0 to 3 are exclusive severity levels; only MSIVital is a separate bit.
		/// </summary>
		Ignore		        	 = 0x00000000,
		Normal	        	     = 0x00000001,
		Severe		             = 0x00000002,
		Critical		         = 0x00000003,
		MSIVital                 = 0x00008000,
		/// <summary>
		/// All bits set keeps the current error control when changing configuration.
		/// </summary>
		NoChange                 = 0xFFFFFFFF
	}
	/// <summary>
	/// Flags for starting the service
	/// </summary>
	public enum ServiceStartType:uint {
		/// <summary>
		/// BootStart and SystemStart apply to drivers; services use AutoStart, DemandStart or
		/// Disabled.
		/// </summary>
		BootStart                = 0x00000000,
		SystemStart              = 0x00000001,
		AutoStart                = 0x00000002,
		DemandStart              = 0x00000003,
		Disabled                 = 0x00000004,
		/// <summary>
		/// All bits set keeps the current start type when changing configuration.
		/// </summary>
		NoChange                 = 0xFFFFFFFF
	}
}
