using System.Threading;
using EngineLogger = Genetec.UnitCertificationTool.Utils.Logging.ILogger;
using TelnetTraceRecorder = Genetec.UnitCertificationTool.Utils.Telnet.TelnetTraceRecorder;

namespace ExtensionTests.Repository
{
	public sealed class OngoingTestFrameworkData : IOngoingTestFrameworkData
	{
		/// <summary>
		/// Required by interface
		/// </summary>
		public string RecordedTelnetTrace
		{
			// Starts as an empty string and changes only through AddRecordedTelnetTrace, because
			// the setter is private.
			get; private set;
		} = string.Empty;

		/// <summary>
		/// Required by interface
		/// </summary>
		public CancellationToken CancellationToken
		{
			get; set;
		}


		/// <summary>
		/// Wrapper which is used to call all extension methods.
		/// </summary>
		public AsyncExtensionWrapper ExtensionWrapper
		{
			get; set;
		}

		/// <summary>
		/// The tests engine logger
		/// </summary>

		public EngineLogger Logger
		{
			get; set;
		}

		/// <summary>
		/// Recorder for telnet traces.
		/// </summary>
		public TelnetTraceRecorder TelnetTraceRecorder
		{
			get; set;
		}

		/// <summary>
		/// Gets or sets the test engine.
		/// </summary>
		/// <value>The test engine.</value>
		public Genetec.UnitCertificationTool.CertificationTestEngine.TestEngine TestEngine
		{
			get; set;
		}

		/// <summary>
		/// Appends the trace to the recorded telnet trace
		/// </summary>
		/// <param name="recordedTelnetTrace"></param>
		public void AddRecordedTelnetTrace(string recordedTelnetTrace)
		{
			// Each appended trace gets a trailing "\n", so separate traces stay on separate lines.
			// Every call copies the whole accumulated text.
			RecordedTelnetTrace += recordedTelnetTrace + "\n";
		}
	}
}
