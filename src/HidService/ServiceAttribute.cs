using System;

namespace HidService
{
	/// <summary>
	/// Declares a service's name, display name, description, start type and the controls that it
	/// accepts; ServiceBase reports it to the service control manager and the installer installs it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class ServiceAttribute : Attribute
	{
		public ServiceAttribute(string name)
		{
			Name = name;
			DisplayName = name;
			Description = "";
			ServiceStartType = ServiceStartType.DemandStart;
			ServiceControls = ServiceControls.StartAndStop;
		}

		public string Name { get; private set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public ServiceStartType ServiceStartType { get; set; }
		public ServiceControls ServiceControls { get; set; }
	}
}
