using System;

namespace SyvaVia
{
	/**
	 * runs each command-line argument as one command line in the default command shell,
	 * and passes what the job writes to stdOut and stdErr on to ours
	 */
	public class Program : DosDotNetMonitor
	{
		private	const string	START = "DosDotNet example start";		// capture the lines between these two
		private	const string	FINISH = "DosDotNet example finish";

		public void Received( string text, DosDotNet.DosDotNetChannel theChannel, bool finished )	/// called from two threads
		{
			lock( this )
			{
				if( theChannel == DosDotNet.DosDotNetChannel.Output )
					Console.Out.Write( text );
				else if( theChannel == DosDotNet.DosDotNetChannel.Error )
					Console.Error.Write( text );
			}
		}

		public static void Main( string[] args )
		{
			DosDotNet job = new DosDotNet( new Program() );
			job.StartCaptureString = START;
			job.FinishCaptureString = FINISH;
			job.Start();
			job.Load( "echo " + START + "\n" );
			foreach( string line in args )
				job.Load( line + "\n" );
			job.Load( "echo " + FINISH + "\n" );
			job.Load( "exit\n" );
			job.WaitOnCompletion();
			Console.WriteLine( "Result: " + job.Result );
		}
	}
}
