using ExtensionInterop;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using XmlInterface = Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using EntityType = Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.EntityType;
using telnet = Genetec.UnitCertificationTool.Utils.Telnet;

namespace ExtensionTests.Streaming.Metadata
{
	[TestSuiteDescription(Name = "Extension Metadata Streaming Tests Suite", Path = "Streaming.Metadata", Order = 9)]
	public abstract class MetadataStreamingTestSuite : ExtensionTestSuite
	{
		#region Members

		protected enum TestOrder
		{
			Undefined = 0,               // Must be first
			RtspOverTcp,
			Last                    // Must be last
		}

		protected List<XmlInterface.EntityCaps> m_metadataStreamCaps = null;
		public readonly int PacketsMaxWaitingTime;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		public MetadataStreamingTestSuite(TestEngine engine)
			: base(engine)
		{
			// Read once at construction. DoRtspTest uses it as the milliseconds to wait after
			// starting each stream.
			PacketsMaxWaitingTime = m_engine.Config.GetInt("Streaming.Duration");
		}

		#endregion

		#region Methods

		/// <summary>
		/// Initializes the telnet traces settings (code locations and severity level).
		/// </summary>
		protected override void InitializeTraces()
		{
			telnet.TraceSettings rtspTrace = new telnet.TraceSettings
			{
				CodeLocations = new[] { "TRtspSession", "TGenericMetadataStream" },
				TraceFilterLevel = telnet.TraceLevel.FineDebug
			};

			// Only RtspOverTcp gets trace settings. The checks in DoRtspTest and ForAllStreams
			// match text in the traces these code locations produce.
			m_tracesByTest = new Dictionary<int, telnet.TraceSettings>
			{
				{ (int)TestOrder.RtspOverTcp, rtspTrace }
			};
		}

		/// <summary>
		/// Setups tests before. This method loads the metadata stream caps.
		/// </summary>
		public override async Task SetupAsync(CancellationToken cancellationToken)
		{
			await base.SetupAsync(cancellationToken);

			// When m_unitCaps is null the list is null. Both a null list and an empty list fail
			// the whole suite as NotSupported.
			m_metadataStreamCaps = m_unitCaps?.GetSubEntityCapsList(EntityType.MetadataStream);

			if (m_metadataStreamCaps == null || !m_metadataStreamCaps.Any())
			{
				throw new TestSuiteException(ResultStatus.NotSupported, "No metadata capabilities found. No metadata stream supported.");
			}
		}


		#region Metadata RTSP over TCP

		/// <summary>
		/// For all metadata streams, start and stop a RTSP session.
		/// 
		/// It expects to receive an SDP and responses to OPTIONS, DESCRIBE, SETUP, PLAY and TEARDOWN.
		/// </summary>
		[TestDescription(
			Name = "RtspOverTcp",
			Description = "For all metadata streams, start and stop a RTSP session. \r\n\r\nIt expects to receive an SDP and responses to OPTIONS, DESCRIBE, SETUP, PLAY and TEARDOWN.",
			RequirementLevel = TestRequirementLevel.Mandatory,
			Filter = "host <ip> and tcp",
			Order = (int) TestOrder.RtspOverTcp,
			RequiredCaps = "MetadataStream",
			ExtensionOrDriverBased = true,
			EDCPTestCaseId = 7,
			SatisfiedConstraints = new[] {TestCoverageGenerator.TestConstraintId.TestMetadataStreaming_RtspOverTCP})]
		public async Task<AbsTestResult> RtspOverTcpTest(CancellationToken cancellationToken)
		{
			// This initial Success result is replaced by ForAllStreams' result.
			AbsTestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription())
			{
				Status = ResultStatus.Success
			};

			//set & start telnet traces for current test
			SetTelnetTraces(GetTestDescription().Order, cancellationToken);
			await m_telnetTraceRecorder.Start();

			var telnetTraces = new StringBuilder();

			result = await ForAllStreams(m_metadataStreamCaps, telnetTraces, cancellationToken);

			//Store traces for this test
			LogTelnetTrace(telnetTraces.ToString());


			if (m_telnetTraceRecorder != null)
			{
				await m_telnetTraceRecorder.Stop();
			}

			return result;
		}


		/// <summary>
		/// Testing loop over all streams provided. 
		/// </summary>
		/// <param name="metadataStreamCaps">The caps of metadata streams for the unit under test.</param>
		/// <param name="telnetTraces">The telnet traces.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns></returns>
		private async Task<AbsTestResult> ForAllStreams(IEnumerable<XmlInterface.EntityCaps> metadataStreamCaps, StringBuilder telnetTraces, CancellationToken cancellationToken)
		{
			var result = new CompositeTestResult(GetTestSuiteNameAttribute(), GetTestDescription());

			bool allStreamsNotSupported = true;

			try
			{
				// True only for an empty sequence. For null, the ?. yields null, which is not
				// equal to false.
				if (metadataStreamCaps?.Any() == false)
				{
					throw new TestCaseException(ResultStatus.Failed, "No metadata stream found");
				}

				var indexStream = 0;
				foreach (var metadataStream in metadataStreamCaps)
				{
					LogInfo($"Testing Metadata stream: {metadataStream.Guid}");
					++indexStream;
					cancellationToken.ThrowIfCancellationRequested();
					// Example with 3 streams: 33, 66 and then 100. Count() re-enumerates the
					// sequence on every pass.
					m_engine.ProgressPercentage = indexStream * 100 / metadataStreamCaps.Count();
					m_engine.ProgressStepName = $"Metadata stream {metadataStream.Guid} ({indexStream} of {metadataStreamCaps.Count()})";

					// at least one stream supported
					allStreamsNotSupported = false;

					// DoRtspTest clears the buffer when it finishes. This check therefore sees
					// only trace text produced since the previous stream's cleanup.
					string traceContent = await m_telnetTraceRecorder.GetTrace();

					if (!m_traceErrorMatch.Match(traceContent).Success)
					{
						var streamTestResult = await DoRtspTest(ConnectionType.RTSP_TCP, metadataStream.Guid, telnetTraces, cancellationToken);

						result.AddIntermediateResult(streamTestResult);

						if (MustBeInterrupted(streamTestResult))
						{
							break;
						}
					}
					else
					{
						result.AddIntermediateResult(new TestResult { Status = ResultStatus.Failed });

						LogFailure(string.Format("{0} > Error occured preventing streaming test", ConnectionType.RTSP_TCP));

						// The error-match path checks InterruptAtFirstError directly, while the
						// tested path uses MustBeInterrupted.
						if (InterruptAtFirstError)
						{
							break;
						}
					}
				}

				// The flag becomes false on the first loop pass, so this holds only when the loop
				// body never ran.
				if (allStreamsNotSupported)
				{
					LogNotSupported("None of the streams are supported");
					result.Status = ResultStatus.NotSupported;
				}
			}
			catch (Exception ex)
			{
				TestCaseException.GenericHandler(this, ex, result);
			}

			return result;
		}

		/// <summary>
		/// Rtsps the specified transport type.
		/// </summary>
		/// <param name="transportType"></param>
		/// <param name="streamGuid">The stream unique identifier.</param>
		/// <param name="telnetTraces">The telnet traces.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <exception cref="TestCaseException">
		/// No SDP received
		/// or
		/// No data received
		/// or
		/// Error occured, validate telnet output for more details
		/// </exception>
		private async Task<AbsTestResult> DoRtspTest(ConnectionType transportType, Guid streamGuid, StringBuilder telnetTraces, CancellationToken cancellationToken)
		{
			// Cleared first so the checks below see only this stream's session.
			await m_telnetTraceRecorder.ClearBuffer();

			var partialTestResult = new TestResult
			{
				Description = $"Testing Rtsp Stream for transport {transportType}",
				Status = ResultStatus.Success
			};

			string completeTrace = string.Empty;
			try
			{
				var networkConnection = new NetworkConnection { ConnectionType = transportType };
				await m_extensionWrapper.StartRtspStreamAsync(streamGuid, networkConnection, cancellationToken);

				// Waits PacketsMaxWaitingTime milliseconds or until cancellation, whichever comes
				// first. It throws right after if cancelled.
				cancellationToken.WaitHandle.WaitOne(PacketsMaxWaitingTime);
				cancellationToken.ThrowIfCancellationRequested();

				if (!Regex.IsMatch(await m_telnetTraceRecorder.GetTrace(), "SDP received"))
				{
					throw new TestCaseException(ResultStatus.Failed, "No SDP received");
				}
				else
				{
					LogSuccess("SDP received");
				}

				// Only TCP transports check for a PLAY answered with 200, after one more second of
				// waiting.
				if (StreamingHelpers.IsTcpConnectionType(transportType))
				{
					// Waiting a bit until receiving packets. We can play only when receiving packets.
					cancellationToken.WaitHandle.WaitOne(1000);
					cancellationToken.ThrowIfCancellationRequested();

					if (!Regex.IsMatch(await m_telnetTraceRecorder.GetTrace(), @"OnReceiveMessage\(req=PLAY resp=200\)", RegexOptions.Singleline))
					{
						throw new TestCaseException(ResultStatus.Failed, "No data received");
					}
					else
					{
						LogSuccess("Data received");
					}
				}

				// Asking RTSP stream to stop
				await m_extensionWrapper.StopRtspStreamAsync(streamGuid, cancellationToken);

				// Waiting a bit until receiving the answer of the stop
				cancellationToken.WaitHandle.WaitOne(2000);
				cancellationToken.ThrowIfCancellationRequested();

				// Captured here so the finally can append it. If an earlier step throws, it stays
				// empty in the appended trace.
				completeTrace = await m_telnetTraceRecorder.GetTrace();

				// Requires the state transitions 0→1→2→3→4 in that order, followed by "Teardown
				// sent". Singleline lets ".*" match across lines.
				if (!Regex.IsMatch(completeTrace, "Old state 0, New State 1.*Old state 1, New State 2.*Old state 2, New State 3.*Old state 3, New State 4.*Teardown sent", RegexOptions.Singleline))
				{
					throw new TestCaseException(ResultStatus.Failed, "Error occured, validate telnet output for more details");
				}
				else
				{
					LogSuccess("RTSP state machine states are OK\n\n");
				}

			}
			catch (Exception ex)
			{
				TestCaseException.GenericHandler(this, ex, partialTestResult);

				if (MustBeInterrupted(partialTestResult))
				{
					// Both this return and the normal path return partialTestResult, and the
					// finally runs either way.
					return partialTestResult;
				}
			}
			finally
			{
				telnetTraces?.AppendLine(LogMsg.LONG_DASH_LINE);
				telnetTraces?.AppendLine($"Stream {streamGuid}");
				telnetTraces?.AppendLine(completeTrace + Environment.NewLine);

				if (m_telnetTraceRecorder != null)
				{
					// Leaves an empty buffer for the next stream's error check in ForAllStreams.
					await m_telnetTraceRecorder.ClearBuffer();
				}

				if (m_extensionWrapper != null)
				{
					// Stops the stream even when a check threw. On the normal path this is a
					// second stop request.
					await m_extensionWrapper.StopRtspStreamAsync(streamGuid, cancellationToken);
				}
			}

			return partialTestResult;
		}

		#endregion

		#endregion
	}
}
