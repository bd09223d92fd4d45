/*
 * Each test drives DosDotNet through a private Collector monitor, which records the text of each
 * channel and counts the finished calls. run sets the two capture strings, starts the shell, loads
 * each line with a newline, and waits for completion. It then requires that channel indexes 1 and
 * 2 have each been closed exactly once. The tests cover capture filtering, stderr routing,
 * SendLine, Finish, a missing shell, the exit result, and trailing-output parsing.
 */
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace SyvaVia
{
	/**
	 * each test runs a job through DosDotNet with its default shell and arguments (stubs/ first on PATH)
	 */
	public class DosDotNetTests
	{
		/// <summary>
		/// the error test expects this ahead of the job's own stderr text.
		/// </summary>
		private	const string	SETUP_MISSING			// what the shell says of the default setup batch file
			= @"C:\Program Files\Microsoft Visual Studio .NET 2003\Common7\Tools\vsvars32.bat can't be found" + "\n";

		private class Collector : DosDotNetMonitor		/// collects the text and finished calls per channel
		{
			/// <summary>
			/// builders and counts are indexed by the channel's int value; index 0 is expected
			/// never to finish.
			/// </summary>
			public	StringBuilder[]	m_text = { new StringBuilder(), new StringBuilder(), new StringBuilder() };
			public	int[]			m_finished = new int[3];
			public	DosDotNet		m_job;

			public	Collector()	{ m_job = new DosDotNet( this ); }

			public void Received( string text, DosDotNet.DosDotNetChannel theChannel, bool finished )
			{
				// Output, Error and the WaitClosed predicate take this same lock, so they never
				// read a half-applied append or count.
				lock( this )
				{
					m_text[(int) theChannel].Append( text );
					if( finished )
						m_finished[(int) theChannel]++;
				}
			}

			public string Output { get { lock( this ) return m_text[(int) DosDotNet.DosDotNetChannel.Output].ToString(); } }
			public string Error { get { lock( this ) return m_text[(int) DosDotNet.DosDotNetChannel.Error].ToString(); } }

			public void WaitClosed( int timeout )			/// waits up to timeout ms for both finished calls, then checks there was one each
			{
				// a timeout of 0 evaluates the predicate once and returns false if it fails, so no
				// waiting happens then.
				Assert.True( SpinWait.SpinUntil( () => { lock( this ) return m_finished[1] > 0 && m_finished[2] > 0; }, timeout ) );
				// exact counts, so a second finished call on either channel fails the test.
				Assert.Equal( new[] { 0, 1, 1 }, m_finished );
			}
		}

		private static Collector run( string start, string finish, params string[] lines )	/// loads each line, waits
		{
			Collector monitor = new Collector();
			monitor.m_job.StartCaptureString = start;
			monitor.m_job.FinishCaptureString = finish;
			monitor.m_job.Start();
			foreach( string line in lines )
				monitor.m_job.Load( line + "\n" );
			monitor.m_job.WaitOnCompletion();
			// zero timeout: both channels must already be closed by the time WaitOnCompletion
			// returns.
			monitor.WaitClosed( 0 );
			return monitor;
		}

		[Fact]
		public void OutputBetweenCaptureStringsReachesTheOwner()
		{
			// "before", "after" and the two marker lines themselves are all left out.
			Collector monitor = run( "BEGIN", "END", "echo before", "echo BEGIN", "echo one", "echo two", "echo END", "echo after", "exit" );
			Assert.Equal( "one\ntwo\n", monitor.Output );
			// lines that are read after the shell has exited
			monitor = run( "BEGIN", "END", "(sleep 1; echo before; echo BEGIN; echo one; echo END) &", "exit" );
			Assert.Equal( "one\n", monitor.Output );
		}

		[Fact]
		public void StandardErrorReachesTheErrorChannel()
		{
			Collector monitor = run( null, null, "echo oops >&2", "exit" );
			// null capture strings let the setup message through too, so it precedes "oops".
			Assert.Equal( SETUP_MISSING + "oops\n", monitor.Error );
		}

		[Fact]
		public void SendLineRunsLikeLoad()
		{
			Collector monitor = new Collector();
			monitor.m_job.StartCaptureString = "BEGIN";
			// no finish string is set, so capture continues until the output ends.
			monitor.m_job.Start();
			foreach( string line in new[] { "echo BEGIN", "echo sent", "exit" } )
				monitor.m_job.SendLine( line );
			monitor.m_job.WaitOnCompletion();
			monitor.WaitClosed( 0 );
			Assert.Equal( "sent\n", monitor.Output );
		}

		[Fact]
		public void FinishKillsARunningShell()
		{
			Collector monitor = new Collector();
			monitor.m_job.Start();
			Assert.True( monitor.m_job.Running );
			monitor.m_job.Finish();
			// generous wait for the killed shell's two streams to close.
			monitor.WaitClosed( 20000 );
			Assert.False( monitor.m_job.Running );
		}

		[Fact]
		public void MissingShellThrowsAndLeavesDidntRun()
		{
			Collector monitor = new Collector();
			monitor.m_job.CommandShell = "no-such-shell.exe";
			Assert.ThrowsAny<System.Exception>( monitor.m_job.Start );
			Assert.Equal( DosDotNet.JobResult.DidntRun, monitor.m_job.Result );
		}

		[Fact]
		public void WithoutStartStringEveryLinePasses()
		{
			Collector monitor = run( null, null, "echo first", "echo second", "echo third", "exit" );
			Assert.Equal( "first\nsecond\nthird\n", monitor.Output );
		}

		[Fact]
		public void ResultFollowsTheShellsExitCode()
		{
			Assert.Equal( DosDotNet.JobResult.RanOK, run( null, null, "exit" ).m_job.Result );
			Assert.Equal( DosDotNet.JobResult.RanWithErrors, run( null, null, "exit 3" ).m_job.Result );
		}

		[Fact]
		public void TrailingOutputStopsAtTheFinishString()
		{
			// no shell is started here; captureTrailingOutput reads an in-memory stream directly
			// and drops the END line and everything after it.
			DosDotNet job = new DosDotNet( null );
			job.FinishCaptureString = "END";
			StreamReader trailer = new StreamReader( new MemoryStream( Encoding.UTF8.GetBytes( "one\ntwo\nEND\nafter\n" ) ) );
			Assert.Equal( "one\ntwo\n", job.captureTrailingOutput( trailer ) );
		}
	}
}
