namespace HidService
{
	/// <summary>
	/// This enum is used to indicate the result of performing a direct task. This is notably used 
	/// with service control.
	/// </summary>
	public enum DirectTaskResult : byte
	{
		/// <summary>
		/// Indicates that the command succeeded.
		/// </summary>
		Success = 0,
		/// <summary>
		/// Indicates that the command failed.
		/// </summary>
		Failure = Success + 1,
		/// <summary>
		/// Indicates that the command needs elevated privileges to be executed.
		/// </summary>
		NeedsElevation = Failure + 1
	}
}
