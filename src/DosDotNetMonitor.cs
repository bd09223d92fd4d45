namespace SyvaVia
{
	/// <summary>
	/// Receives the output of a DosDotNet job.
	/// </summary>
	public interface	DosDotNetMonitor
	{
		/// <summary>
		/// Called from the stdOut and stdErr threads concurrently, so implementations must tolerate
		/// calls from two threads at once.
		/// </summary>
		void	Received( string text, DosDotNet.DosDotNetChannel theChannel, bool finished );
	}
}
