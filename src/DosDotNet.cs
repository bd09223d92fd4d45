using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Text;

namespace SyvaVia
{
	/**
	 * provides ability to call DOS jobs from the client program (which we will want to do in a lot of places)
	 * we use this class rather than calling the process directly because there are a number of 
	 * connections that have to be made between the program we're calling and the calling program,
	 * so it's convenient to localize them here.
	 * 
	 * We build the job, then we call the Start method, which in turn handles the irritations of calling
	 * a dos program and capturing the output, including a few threaded processes.
	 *
	 *
	 * Start() - executes the cmd.exe  process
	 * Load() - loads the intended exe, so that it executes in the cmd.exe screen
	 * WaitOnCompletion() until we get control back (there will probably be a random delay here)
	 * 
	 * feedback is given via the DosDotNetMonitor interface - received(),
	 *   
	 * I would prefer a second interface to stdOut/stdErr to be built but I'm still befuddled a bit with regard to
	 * the Process class, and in any case it's not a priority at present.
	 */
	
	public class DosDotNet
	{
		private	const string	THIS_CLASS = "DosDotNet";
		
		private Process	m_jobProcess = null;					// we kill this in the destructor
		
		
		private	string			m_cmdShell = "cmd.exe";			// the command shell we use, we need to specify full path
		private string			m_cmdShellArguments				// string to configure the VC++ build environment 
			= @"/k ""C:\Program Files\Microsoft Visual Studio .NET 2003\Common7\Tools\vsvars32.bat""";	
		
		private	JobResult		m_jobResult = JobResult.DidntRun;
		
		private	DosDotNetMonitor	m_owner;					// we invert the relationship so the owner has a friend here
		
		private	ProcessStartInfo		m_processConfig = null;		
		
		private	Thread			m_outputThread = null;		// capture process stdOut in another thread
		private	Thread			m_errorThread = null;		// capture process stdErr in another thread
                		
		private	string			m_startCaptureString;		// the following three variables control the capture
		private	string			m_finishCaptureString;
		private	bool			m_outputCapture = false;					// enable capture
		
		public enum	DosDotNetChannel
			{ Input, Output, Error }		/// tagging the channel we get output from

		public enum	JobResult
			{ DidntRun,						/// initial value
			  RanOK, 						/// final value, may not be the same as normal 
			  RanWithErrors,				/// final value may not be the same as normal
			  CloseError }					/// final value
	
		public	DosDotNet( DosDotNetMonitor owner )					/// the constructor
		{
			m_owner = owner;
		}
		
		
		~DosDotNet()											/// the destructor, needs to kill any running job
		{
			if( m_jobProcess != null )
				m_jobProcess.Dispose();
		}
	
		public Boolean	Running 								/// getter tells us if the process is running
		{ get { return !m_jobProcess.HasExited; } }
	
		public Process	ProcessObject							/// provide reference to process if required
		{ get { return m_jobProcess; } }
	
		public JobResult Result									/// getter returns the result of the job 
		{ get { return m_jobResult; } }
		public string	StartCaptureString						/// getter for start capture string
		{ 
			get { return m_startCaptureString; }
			set { m_startCaptureString = value; }
		}	
			
		public string	FinishCaptureString						/// getter for finish capture string
		{ 
			get { return m_finishCaptureString; }
			set { m_finishCaptureString = value; }
		}	
	
		public string	CommandShell							/// getter for dos command shell path and filename
		{ 
			get { return m_cmdShell; }
			set { m_cmdShell = value; }
		}
		
		public string	CommandShellArguments					/// getter for command shell arguments (configuration etc.)
		{
			get { return m_cmdShellArguments; }
			set { m_cmdShellArguments = value; }
		}
	
		// start hands on methods
	
		/* hands on means we call the process, fetch the result, clean up after it
		 * the approach here is to call the lower level methods directly
		 * the start method sets up the process and the threads that monitor stdOut and stdErr
		 */

		public void Start()										/// we execute this command shell
		{
			try
			{
				try	// in order to throw an exception with a more helpful error message...
				{
					m_processConfig = getStartInfo();
				}
				catch (Exception e)
				{
					m_jobResult = JobResult.DidntRun;
					throw new Exception(String.Format("Can't configure DOS process - error:{0}", e.Message));
				}
			
				// Both capture threads read m_jobProcess, so it must be set before they start.
				m_jobProcess = Process.Start( m_processConfig );				// call the job
			
				m_outputThread	= new Thread( new ThreadStart( captureStandardOutput ) );	// lift stdOut
				m_outputThread.Name = "stdOut";
				m_outputThread.Start();
				m_errorThread	= new Thread( new ThreadStart( captureStandardError ) );	// lift stdErr
				m_errorThread.Name = "stdErr";
				m_errorThread.Start();
			
				m_jobProcess.EnableRaisingEvents = false;								// default is false
			} 
			
			catch( Exception e )
			{
				string message = "DosDotNet.RunScript() unexpectedly failed launching the utility" 
					+ " and/or starting stdOut and stdErr threads. The error was " + e.Message;					
      			
				Console.WriteLine( message );
				try
				{
					// Cleanup order is threads first, then the process; Kill runs only if Abort or
					// Close throws.
					if( m_outputThread != null )			m_outputThread.Abort();
					if( m_errorThread != null )				m_errorThread.Abort();
					if( m_jobProcess != null )				m_jobProcess.Close();
				}
				catch
				{
					if( m_jobProcess != null )				m_jobProcess.Kill();
				}
				m_jobResult = JobResult.DidntRun;
				throw;											// so the caller learns the shell didn't start
			}
		}
		
		
		private ProcessStartInfo getStartInfo()				/// use this to configure the command shell
		{
			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.RedirectStandardOutput	= true;		// stdout and stderr are redirected to be captured
			startInfo.RedirectStandardInput		= true;		// stdin is redirected as well, to be fed via Load()
			startInfo.RedirectStandardError		= true;
			startInfo.FileName					= m_cmdShell;
			// A bare "cmd.exe" has no directory part, so the working directory comes out empty and
			// the process inherits the caller's current directory.
			startInfo.WorkingDirectory	= Path.GetDirectoryName(m_cmdShell); // sets the default directory
			// The /k switch keeps the shell open after the setup batch file runs, so Load and
			// SendLine can feed it commands afterwards.
			startInfo.Arguments					= m_cmdShellArguments;
			startInfo.UseShellExecute			= false;
			startInfo.CreateNoWindow			= true;		// window is hidden 
			return startInfo;
		}
		/**
		* this command sits in a loop capturing strings from the cmd.exe stdOut stream
		* 
		* we capture them from start through finish string, excluding those which we find
		* 
		* it's worth noting that it is the VC++ output that streams to stdErr, but no encoding difficulties
		* seem to arise despite VC++ being well known for irritable character encoding issues
		*
		* after the first loop we expect startCapture == true and we check to see if it's time to stopCapture
		* */
		private	void captureStandardOutput()						/// call to start capturing stdOut
		{
			string line;
			m_outputCapture = m_startCaptureString == null;		// with no start string, capture is on from the first line
	
			do
			{
				// ReadLine returns null once stdOut is closed; the loop ends at that null once HasExited
				// is true, so no line written before the exit is lost.
				line = m_jobProcess.StandardOutput.ReadLine();
				if( line != null )
				{
					if( ! m_outputCapture )							/// start checking for start capture line 
					{
						// With no start string, capture is off only after a finish line; the next
						// line then switches it on again and is itself dropped.
						if( m_startCaptureString == null ||
							line.Equals( m_startCaptureString ) )
						{
							m_outputCapture = true;					/// switch on capture here
						}
					}
					else
					{
						// The start and finish marker lines themselves are never passed on; only
						// lines strictly between them are.
						if( m_finishCaptureString != null 
							&& line.Equals( m_finishCaptureString ) )
						{
							m_outputCapture = false;				/// switch off capture now that the finish line has come
						}
						else										/// other lines, capture them in stdOut normally
							m_owner.Received( line + "\n",
								DosDotNetChannel.Output, false );
					}
				}
			} while( line != null || ! m_jobProcess.HasExited );		
					
			// The owner always gets exactly one call with finished true on the Output channel,
			// even with empty text.
			m_owner.Received( "", DosDotNetChannel.Output, true );		
		}
	
		/**
		* this command sits in a loop capturing characters from the cmd.exe stdErr stream
		* 
		* we capture all characters up until the job exits, dropping carriage returns */
		private void		captureStandardError()				/// call to start capturing stdErr
		{
			// seems to send VC++ compiler output, hanging on right now
			int thisChar;
			do 
			{
				// Read returns -1 at end of stream, which is no character and is not passed on.
				thisChar = m_jobProcess.StandardError.Read();	// sits waiting here, doesn't dump its buffer until job is over
				// Only carriage returns are dropped, so each CRLF reaches the owner as a lone
				// newline.
				if( thisChar != -1 && thisChar != '\r' )
					m_owner.Received( ((char) thisChar).ToString(),
						DosDotNetChannel.Error, false );
			} while( ! m_jobProcess.HasExited );
			// The pauses around the final ReadToEnd give the shell time to flush stdErr after it
			// exits.
			Thread.Sleep(500);
			// One call with finished true closes the Error channel, carrying whatever stdErr still
			// held.
			m_owner.Received( m_jobProcess.StandardError.ReadToEnd(), DosDotNetChannel.Error, true );
			Thread.Sleep(500);
		}
		
	
	
		public string captureTrailingOutput( StreamReader theStream )			/// call to retrieve residual buffered output
		{
			string line;
			
	
			StringBuilder trailer = new StringBuilder();	// we dump any captured strings into this to receive the output
			
			while( (line = theStream.ReadLine()) != null )
			{
				// A null finish string never equals a line, so the whole remaining stream is read.
				if( line.Equals( m_finishCaptureString ) )
					break;
				trailer.Append( line + "\n" );
			}
			return trailer.ToString();
		}
		
		
		// these are the job manipulation methods - Load and Wait
		
		public void Load( string theProgram )					/// feeds us our exe through cmd.exe stdIn
		{
			// Write adds no newline, so the caller must end theProgram with one for cmd.exe to run
			// it.
			m_jobProcess.StandardInput.Write( theProgram );
			m_jobProcess.StandardInput.Flush();
		}
	
		public void WaitOnCompletion()							/// sits idle until cmd.exe & so program we're calling exits
		{
			// Polls every 500 ms for the exit, then waits for the capture threads to pass on the
			// last output (Finish drops them).
			while( ! m_jobProcess.HasExited )
				Thread.Sleep( 500 );								// should work like a final join
			if( m_outputThread != null )			m_outputThread.Join();
			if( m_errorThread != null )				m_errorThread.Join();
			m_jobResult = m_jobProcess.ExitCode == 0 ? JobResult.RanOK : JobResult.RanWithErrors;	// final value
		}
		
		
		public void Finish()									/// clean up running process and threads
		{	
			// has been suggested a process cleans up nicely anyway, but we might want to end processes ourselves
			// from time to time
			m_jobProcess.Kill();	// we may need to do this upon completion to save loose ends
			// Dropping the references does not stop the threads; they end only when their read
			// loops see the exit.
			m_outputThread = null;
			m_errorThread = null;
		}
		
		/**
		* sends a single line to the running job through cmd.exe stdIn
		*/
		public void SendLine( string line )
		{
			m_jobProcess.StandardInput.WriteLine( line );
		}
		
	}
}
