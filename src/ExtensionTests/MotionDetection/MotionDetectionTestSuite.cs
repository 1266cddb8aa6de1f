/*
 * Runs certification tests for a unit's hardware motion detection through an extension wrapper.
 * SetupAsync caches the first video encoder's capabilities and two support flags, optionally homes
 * PTZ heads, and applies the default configuration; each test then reads those cached fields. The
 * zone tests push a configuration, send a config refresh request, and then poll a telnet trace
 * recorder until an analyzer reports the expected zone states or ModifyZonesTimeout runs out. The
 * streaming tests start and stop event analytics around a timed wait and judge the result by
 * counting or averaging the motion data parsed from the recorded trace.
 */
using System;
using System.Runtime.Hosting;
using System.Linq;
using System.Text;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using System.Threading.Tasks;
using System.Threading;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.ManagedOnlyUtils.EDCP;
using TestCoverageGenerator;

namespace ExtensionTests.MotionDetection
{
	[TestSuiteDescription(Name = "Extension Motion Detection Tests Suite", Path = "MotionDetection", Order = 1,
	EDCPTestSuiteIds = new TestSuiteId[] { TestSuiteId.ExtensionMotionDetection },
		RequiresHumanInteraction=true)]
	 public class MotionDetectionTestSuite : ExtensionTestSuite
	{
		public MotionDetectionTestSuite(TestEngine engine)
			: base(engine)
		{
			// Assigns through the ModifyZonesTimeout property rather than the field, so a
			// configured value of zero or less is replaced by REFRESH_CONFIG_DELAY; for example a
			// setting of 0 becomes 1 second.
			ModifyZonesTimeout = m_engine.Config.GetInt("MotionDetection.EnableZonesTimeout");
		}

		public override async Task SetupAsync(CancellationToken cancellationToken)
		{
			// Base setup runs first because the lines after it read m_unitCaps.
			await base.SetupAsync(cancellationToken);

			// Only the encoder sub-entity with index 1 is inspected; every test reuses these caps
			// and both flags below.
			m_encoderCaps = m_unitCaps.GetSubEntityCaps(EntityType.VideoEncoder, 1);
			m_motionDetectionSupported = m_encoderCaps.GetVideoStreamParamSupported(ParameterType.VideoInput_IsHardwareMotionDetectionSupported);
			// Zone support is tracked separately: the three zone tests report NotSupported when it
			// is false, while the two streaming tests check only the first flag.
			m_motionDetectionZoneSupported = m_encoderCaps.GetVideoStreamParamSupported(ParameterType.VideoInput_IsHardwareMotionDetectionRoiSupported);

			// PTZ homing is opt-in through configuration and happens before the default
			// configuration is applied.
			if (m_engine.Config.GetBoolean("MotionDetection.PtzToHome"))
			{
				m_engine.ProgressStepName = "Setup > Set PTZ to home if supported";
				await this.SetPtzHomeIfSupported(cancellationToken);
			}

			m_engine.ProgressStepName = "Setup > Set default configuration";
			await this.m_extensionWrapper.SetDefaultConfigAsync(m_encoderCaps.Guid, cancellationToken);

			// Gives the unit 5 seconds after the refresh request before any test starts.
			await SendConfigRefreshMessage(cancellationToken, "Setup > Set default config", 5);
		}
		
		protected async Task SetPtzHomeIfSupported(CancellationToken cancellationToken)
		{
			// The null-conditional makes a null m_unitCaps behave like an empty list, so both
			// cases return without sending anything.
			var caps = m_unitCaps?.GetSubEntityCapsList(EntityType.Ptz);

			if (caps == null || !caps.Any())
			{
				return;
			}

			foreach (var ptzCap in caps)
			{
				bool sup = false;
				// A PTZ entity is homed only when it declares the basic-interface parameter and
				// that parameter parses to true; a missing or unparsable value leaves sup false
				// and the entity is skipped.
				if (ptzCap != null && ptzCap.Params.Contains(ParameterType.PtzSupportsBasicInterface) && ptzCap.Params[ParameterType.PtzSupportsBasicInterface].TryGetBoolValue(out sup) && sup)
				{
					var command = new Command()
					{
						CommandType = CommandType.PreparePlayback, //GEHA-46287-Use Prepare Playback as a new command for Ptz_Home
						EntityGuid = ptzCap.Guid,
					};

					await m_extensionWrapper.ConvertAndSendCommandAsync(command);

					var waitTime = m_engine.Config.GetInt("Ptz.ExecutePTZTimeout");
					// Blocks the calling thread for up to Ptz.ExecutePTZTimeout milliseconds per
					// homed PTZ, returning early if the token is cancelled; the next line then
					// turns that cancellation into an OperationCanceledException instead of moving
					// on.
					cancellationToken.WaitHandle.WaitOne(waitTime);
					cancellationToken.ThrowIfCancellationRequested();
				}
			}
		}

		// Sends a ConfigRefreshRequest to the encoder, then waits nWaitSeconds under a progress
		// label built from progressMessage; callers choose 1 second after toggling detection, 5 in
		// setup, 10 before the motion prompt and 20 after setting all zones.
		protected async Task SendConfigRefreshMessage(CancellationToken cancellationToken, string progressMessage, int nWaitSeconds = 5)
		{
			Command setConfigMessage = new Command();
			setConfigMessage.CommandType = CommandType.ConfigRefreshRequest;
			setConfigMessage.EntityGuid = m_encoderCaps.Guid;

			await m_extensionWrapper.ConvertAndSendCommandAsync(setConfigMessage);
			await m_engine.WaitAsync(cancellationToken, nWaitSeconds, progressMessage + " > Refresh configs");
		}

		protected int GetMaxMotionZones()
		{
			// Get max motion zones
			var paramFromConfig = m_engine.Config.GetInt("MotionDetection.GetMaxMotionZones.VideoInput_HardwareMotionDetectionMaxRoiCount");
			// The configured count is the fallback and an entry in the encoder's internal params
			// replaces it; config 4 with no cap entry returns 4, while a cap value of 8 returns 8.
			var paramValuePair = new ParamValuePair(ParameterType.VideoInput_HardwareMotionDetectionMaxRoiCount, paramFromConfig);
			if (m_encoderCaps.InternalParams.Contains(ParameterType.VideoInput_HardwareMotionDetectionMaxRoiCount))
			{
				paramValuePair = m_encoderCaps.InternalParams.GetPairOfType(ParameterType.VideoInput_HardwareMotionDetectionMaxRoiCount);
			}

			// int.Parse throws if the chosen value is not an integer string, which aborts the
			// calling test before its trace recorder is started.
			return int.Parse(paramValuePair.Value);
		}

		[TestDescription(
				Name = "Disable Hardware Motion Detection",
				Description = "Disable hardware motion detection. The test expects all motion zones to be disabled",
				RequirementLevel = TestRequirementLevel.Critical,
				Order = (int)TestOrder.DisableHardwareMotionDetection,
				RequiresHumanInteraction = false,
				RequiredCaps = "Events/Motion",
				ExtensionOrDriverBased = true,
				RequiredConfigurableParameters= new string[] { "MotionDetection.EnableZonesTimeout", "MotionDetection.GetMaxMotionZones.VideoInput_HardwareMotionDetectionMaxRoiCount" }
		)]
		public virtual async Task<AbsTestResult> DisableHardwareMotionDetection(CancellationToken cancellationToken)
		{
			// Starts as Failed so a path that never sets the status reports failure; DisableHMD
			// overwrites it from the SetConfig outcome.
			var testResult = BuildTestResult(ResultStatus.Failed);

			// Both flags are required here because the validation checks per-zone states.
			if (!m_motionDetectionSupported)
			{
				LogNotSupported(HARDWARE_MOTION_DETECTION_NOT_SUPPORTED_MESSAGE);
				return testResult.SetStatus(ResultStatus.NotSupported);
			}
			else if (!m_motionDetectionZoneSupported)
			{
				LogNotSupported(HARDWARE_MOTION_DETECTION_ZONE_NOT_SUPPORTED_MESSAGE);
				return testResult.SetStatus(ResultStatus.NotSupported);
			}

			// Read before the recorder starts; this is the number of zones the trace analyzer
			// expects the unit to report.
			int motionZoneMaxCount = GetMaxMotionZones();

			// The recorder is configured with this test's Order and started before the
			// configuration change, so the trace captures the unit's responses to it.
			SetTelnetTraces(GetTestDescription().Order, cancellationToken);
			await m_telnetTraceRecorder.Start();
			try
			{
				await DisableHMD(cancellationToken, testResult);
			}
			finally
			{
				if (m_telnetTraceRecorder != null)
				{
					try
					{
						Log(testResult.Status == ResultStatus.Success ? "Successfully applied configuration." : "Failed to apply the configuration on the unit.");

						// Trace validation runs only when SetConfig succeeded; a failed SetConfig
						// keeps Failed and skips the wait.
						if (testResult.Status != ResultStatus.Failed)
						{
							// Verify that all motion zones were successfully disabled
							Log($"Validating if all motion zones were disabled... status {testResult.Status}");

							var errorMessage = new StringBuilder();
							ResultStatus status;
							// Expects all motionZoneMaxCount zones reported with zero enabled,
							// polling for up to ModifyZonesTimeout seconds.
							if (await WaitResponseTrace(cancellationToken, PROGRESS_TEST_NAME_DISABLE_HMD, motionZoneMaxCount, 0, errorMessage))
							{
								LogSuccess($"All motions zones ({motionZoneMaxCount}) have been disabled.");
								status = ResultStatus.Success;
							}
							else
							{
								LogFailure($"Failed to disable all motion zones. {errorMessage}");
								status = ResultStatus.Failed;
							}
							testResult.Status = status;
						}

						// Stop sits inside the try so an exception from validation or stopping is
						// logged against the result instead of leaving the finally block; the
						// traces are printed either way.
						await m_telnetTraceRecorder.Stop();
					}
					catch (System.Exception ex)
					{
						LogException(ex, testResult);
					}

					await PrintTelnetTracesAsync(testResult.Status);
				}
				else
				{
					testResult.Status = ResultStatus.Failed;
				}
			}

			return testResult;
		}

		protected async Task DisableHMD(CancellationToken cancellationToken, TestResult testResult)
		{
			var setConfigParams = new SetConfigParams
			{
				EntityGuid = m_encoderCaps.Guid
			};

			setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_IsHardwareMotionDetectionEnabled, false));
			setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_OSDCharacterStorageSize, 0)); //Prevent error due to OSD Character use overflowing

			Log("Applying configuration with disabled hardware motion detection...");

			// Enable=false and the OSD storage size go to the encoder in a single SetConfig; the
			// status written below is what the caller's finally block checks before validating.
			var result = await m_extensionWrapper.SetConfigAsync(setConfigParams, cancellationToken);
			testResult.Status = result.Succeeded ? ResultStatus.Success : ResultStatus.Failed;

			if (!result.Succeeded)
			{
				LogFailure(result.GetDetails());
			}

			// The refresh is sent even when SetConfig failed, with a 1 second wait.
			await SendConfigRefreshMessage(cancellationToken, PROGRESS_TEST_NAME_DISABLE_HMD, 1);
		}

		[TestDescription(
			Name = "Enable Hardware Motion Detection",
			Description = "Enable hardware motion detection with the default config. The test expects one motion zone to be enabled",
			RequirementLevel = TestRequirementLevel.Critical,
			Order = (int)TestOrder.EnableHardwareMotionDetection,
			RequiresHumanInteraction = false,
			RequiredCaps = "Events/Motion",
			ExtensionOrDriverBased=true,
			RequiredConfigurableParameters= new string[] { "MotionDetection.EnableZonesTimeout", "MotionDetection.GetMaxMotionZones.VideoInput_HardwareMotionDetectionMaxRoiCount" }
		)]
		public virtual async Task<AbsTestResult> EnableHardwareMotionDetection(CancellationToken cancellationToken)
		{
			var testResult = BuildTestResult(ResultStatus.Failed);

			if (!m_motionDetectionSupported)
			{
				LogNotSupported(HARDWARE_MOTION_DETECTION_NOT_SUPPORTED_MESSAGE);
				return testResult.SetStatus(ResultStatus.NotSupported);
			}
			else if (!m_motionDetectionZoneSupported)
			{
				LogNotSupported(HARDWARE_MOTION_DETECTION_ZONE_NOT_SUPPORTED_MESSAGE);
				return testResult.SetStatus(ResultStatus.NotSupported);
			}

			int motionZoneMaxCount = GetMaxMotionZones();

			SetTelnetTraces(GetTestDescription().Order, cancellationToken);
			await m_telnetTraceRecorder.Start();
			try
			{
				await EnableHMD(cancellationToken, testResult);
			}
			finally
			{
				if (m_telnetTraceRecorder != null)
				{
					try
					{
						// The test relies on the default configuration applied in SetupAsync,
						// under which exactly one zone is expected enabled once detection is
						// turned on.
						int motionZoneToEnable = 1;
						Log(testResult.Status == ResultStatus.Success ? "Successfully applied configuration." : "Failed to apply the configuration on the unit.");

						if (testResult.Status != ResultStatus.Failed)
						{
							// Verify that one motion zone is now enabled
							Log($"Validating if {motionZoneToEnable} motion zones were enabled...");

							var errorMessage = new StringBuilder();
							ResultStatus status;
							// Passes when the analyzer sees motionZoneMaxCount zones with exactly
							// one of them enabled before the timeout.
							if (await WaitResponseTrace(cancellationToken, PROGRESS_TEST_NAME_ENABLE_HMD, motionZoneMaxCount, motionZoneToEnable, errorMessage))
							{
								LogSuccess($"{motionZoneToEnable} Motion zone(s) enabled.");
								status = ResultStatus.Success;
							}
							else
							{
								LogFailure($"Could not enable {motionZoneToEnable} motion zone(s). {errorMessage}");
								status = ResultStatus.Failed;
							}
							testResult.Status = status;
						}

						await m_telnetTraceRecorder.Stop();
					}
					catch (System.Exception ex)
					{
						LogException(ex, testResult);
					}

					await PrintTelnetTracesAsync(testResult.Status);
				}
				else
				{
					testResult.Status = ResultStatus.Failed;
				}
			}

			return testResult;
		}

		protected async Task EnableHMD(CancellationToken cancellationToken, TestResult testResult)
		{
			var setConfigParams = new SetConfigParams()
			{
				EntityGuid = m_encoderCaps.Guid
			};

			// Mirrors DisableHMD with the enabled flag set to true; the same status, logging and 1
			// second refresh rules apply.
			setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_IsHardwareMotionDetectionEnabled, true));
			setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_OSDCharacterStorageSize, 0)); //Prevent error due to OSD Character use overflowing

			Log("Applying configuration with enabled hardware motion detection...");

			var result = await m_extensionWrapper.SetConfigAsync(setConfigParams, cancellationToken);
			testResult.Status = result.Succeeded ? ResultStatus.Success : ResultStatus.Failed;

			if (!result.Succeeded)
			{
				LogFailure(result.GetDetails());
			}

			await SendConfigRefreshMessage(cancellationToken, PROGRESS_TEST_NAME_ENABLE_HMD, 1);
		}

		[TestDescription(
			Name = "Set all motion zones",
			Description = "Set the maximum number of motion zones and validate that they are all enabled",
			RequirementLevel = TestRequirementLevel.Critical,
			Order = (int)TestOrder.SetAllMotionDetectionZone,
			RequiresHumanInteraction = false,
			RequiredCaps = "Events/Motion/Zone",
			ExtensionOrDriverBased=true,
			RequiredConfigurableParameters= new string[] { "MotionDetection.GetMaxMotionZones.VideoInput_HardwareMotionDetectionMaxRoiCount" }
		)]
		public virtual async Task<AbsTestResult> SetAllMotionDetectionZone(CancellationToken cancellationToken)
		{
			var testResult = BuildTestResult(ResultStatus.Failed);

			if (!m_motionDetectionSupported)
			{
				LogNotSupported(HARDWARE_MOTION_DETECTION_NOT_SUPPORTED_MESSAGE);
				return testResult.SetStatus(ResultStatus.NotSupported);
			}
			else if (!m_motionDetectionZoneSupported)
			{
				LogNotSupported(HARDWARE_MOTION_DETECTION_ZONE_NOT_SUPPORTED_MESSAGE);
				return testResult.SetStatus(ResultStatus.NotSupported);
			}

			int motionZoneMaxCount = GetMaxMotionZones();

			// Every zone is expected enabled, so the enabled count equals the maximum; with a
			// maximum of 4 the analyzer must report 4 of 4.
			int NB_MOTION_ZONES_ENABLED = motionZoneMaxCount;

			// Resets the progress bar for this test before the long refresh wait.
			m_engine.SetProgress(GetTestDescription().Name, 0);

			SetTelnetTraces(GetTestDescription().Order, cancellationToken);
			await m_telnetTraceRecorder.Start();

			try
			{
				var setConfigParams = new SetConfigParams()
				{
					EntityGuid = m_encoderCaps.Guid
				};

				// Requests as many regions as the unit maximum, alongside fixed sensitivity,
				// level, object size and grid values, in one SetConfig call.
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_HardwareMotionDetectionRoiCount, motionZoneMaxCount));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.MotionDetectionParameters_Sensitivity, 20));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.MotionDetectionParameters_Level, 20));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.MotionDetectionParameters_ObjectSize, 95));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_HardwareMotionDetectionColumnSize, 30));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_HardwareMotionDetectionRowSize, 30));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_OSDCharacterStorageSize, 0)); //Prevent error due to OSD Character use overflowing

				var result = await m_extensionWrapper.SetConfigAsync(setConfigParams, cancellationToken);

				if (!result.Succeeded)
				{
					LogFailure(result.GetDetails());
				}
				// Unlike the toggle tests, SetConfig is called inline here, and the refresh that
				// follows waits 20 seconds with the test name as its progress label.
				testResult.Status = result.Succeeded ? ResultStatus.Success : ResultStatus.Failed;

				await SendConfigRefreshMessage(cancellationToken, GetTestDescription().Name, 20);
			}
			finally
			{
				if (m_telnetTraceRecorder != null)
				{
					try
					{
						Log("Maximum number of motion zones : " + motionZoneMaxCount.ToString());

						if (testResult.Status != ResultStatus.Failed)
						{
							// Verify that there are now MotionZoneMaxCount motion zones enabled
							Log($"Validating if {NB_MOTION_ZONES_ENABLED} motion zones were enabled...");

							var errorMessage = new StringBuilder();
							ResultStatus status;
							// The test name also serves as the progress prefix inside
							// WaitResponseTrace.
							if (await WaitResponseTrace(cancellationToken, GetTestDescription().Name, motionZoneMaxCount, NB_MOTION_ZONES_ENABLED, errorMessage))
							{
								LogSuccess($"{NB_MOTION_ZONES_ENABLED} Motion zone(s) enabled.");
								status = ResultStatus.Success;
							}
							else
							{
								LogFailure($"Could not enable {NB_MOTION_ZONES_ENABLED} motion zone(s). {errorMessage}");
								status = ResultStatus.Failed;
							}
							testResult.Status = status;
						}

						await m_telnetTraceRecorder.Stop();
					}
					catch (System.Exception ex)
					{
						LogException(ex, testResult);
					}

					await PrintTelnetTracesAsync(testResult.Status);
				}
				else
				{
					testResult.Status = ResultStatus.Failed;
				}
			}

			return testResult;
		}

		[TestDescription(
			Name = "Motion data streaming",
			Description = "Starts the motion detection metadata streaming",
			RequirementLevel = TestRequirementLevel.Critical,
			Order = (int)TestOrder.StartMotionDetection,
			RequiredCaps = "Events/Motion",
			RequiresHumanInteraction = true,
			ExtensionOrDriverBased=true,
			RequiredConfigurableParameters = new string[] { "General.EventTesterTimeout" }
		)]
		public virtual async Task<AbsTestResult> StartMotionDetection(CancellationToken cancellationToken)
		{
			var testResult = BuildTestResult(ResultStatus.Failed);
			var description = new StringBuilder();

			// Only general detection support is required; zone support is not checked.
			if (!m_motionDetectionSupported)
			{
				LogNotSupported(HARDWARE_MOTION_DETECTION_NOT_SUPPORTED_MESSAGE);
				return testResult.SetStatus(ResultStatus.NotSupported);
			}

			SetTelnetTraces(GetTestDescription().Order, cancellationToken);
			await m_telnetTraceRecorder.Start();

			try
			{
				// The config value is in milliseconds and integer division truncates to whole
				// seconds: 30000 gives 30 and 1500 gives 1.
				int timeout = m_engine.Config.GetInt("General.EventTesterTimeout") / 1000;

				Command startStreamingCommand = new Command();
				startStreamingCommand.CommandType = CommandType.StartEventAnalytics;
				startStreamingCommand.EntityGuid = m_encoderCaps.Guid;

				await m_extensionWrapper.ConvertAndSendCommandAsync(startStreamingCommand);

				// Analytics stream for the whole timeout before the stop command; if an earlier
				// step throws, the stop command is skipped, but the finally block still stops the
				// recorder and analyzes the trace.
				await m_engine.WaitAsync(cancellationToken, timeout, "Streaming motion detection data");

				Command stopStreamingCommand = new Command();
				stopStreamingCommand.CommandType = CommandType.StopEventAnalytics;
				stopStreamingCommand.EntityGuid = m_encoderCaps.Guid;

				await m_extensionWrapper.ConvertAndSendCommandAsync(stopStreamingCommand);
			}
			finally
			{
				try
				{
					if (m_telnetTraceRecorder == null)
					{
						testResult.Status = ResultStatus.Failed;
					}
					else
					{
						// Stop comes before GetTrace so the analyzed trace covers the whole
						// streaming window.
						await m_telnetTraceRecorder.Stop();

						var telnetTrace = await m_telnetTraceRecorder.GetTrace();
						var analyzer = GetTelnetTraceAnalyzer(telnetTrace);

						// Unlike the zone tests, analysis runs regardless of the current status,
						// so the outcome comes only from the trace contents.
						ProcessStartMotionDetectionResult(testResult, description, analyzer);
						Log(description.ToString());
					}
				}
				catch (System.Exception ex)
				{
					LogException(ex, testResult);
				}

				await PrintTelnetTracesAsync(testResult.Status);
			}

			return testResult;
		}

		protected virtual void ProcessStartMotionDetectionResult(TestResult testResult,
			StringBuilder description,
			MotionDetectionTelnetTraceAnalyzer analyzer)
		{
			// A single motion data packet is enough for success and zero packets fail; the method
			// is virtual so a derived suite can apply other criteria.
			int nbMotionDetectionData = analyzer.CountMotionDetectionData();
			testResult.Status = nbMotionDetectionData > 0 ? ResultStatus.Success : ResultStatus.Failed;
			description.AppendLine("Motion detection data packets received : " + nbMotionDetectionData.ToString());
		}

		[TestDescription(
				Name = "Motion detection",
				Description =
					"Create a motion zone and listen for motion event messages. The user is asked to do motion in front of the camera. Test the validity of the motion detection data.\r\n" +
					"IMPORTANT : It is highly recommended that you do not trigger any motion event until the GUCT invites you",
				RequirementLevel = TestRequirementLevel.Critical,
				Order = (int)TestOrder.MotionDetection,
				RequiresHumanInteraction = true,
				SatisfiedConstraints = new TestConstraintId[] { TestConstraintId.Events_Motion, TestConstraintId.ExtensionBased },
				RequiredCaps = "Events/Motion",
				ExtensionOrDriverBased=true,
				RequiredConfigurableParameters = new string[] { "General.EventTesterTimeout" },
				EDCPTestCaseId=2)]
		public virtual async Task<AbsTestResult> MotionDetection(CancellationToken cancellationToken)
		{
			// Starts as Success because HandleMotionTestResult analyzes the trace only while the
			// status is still Success; any failure on the way must change it.
			var testResult = BuildTestResult(ResultStatus.Success);
			var description = new StringBuilder();

			if (!m_motionDetectionSupported)
			{
				LogNotSupported(HARDWARE_MOTION_DETECTION_NOT_SUPPORTED_MESSAGE);
				return testResult.SetStatus(ResultStatus.NotSupported);
			}

			// The recorder is configured here but started only after the zone setup and the user
			// prompt, so the trace covers just the streaming window.
			SetTelnetTraces(GetTestDescription().Order, cancellationToken);

			try
			{
				int timeout = m_engine.Config.GetInt("General.EventTesterTimeout") / 1000;

				// Create a motion zone with max values to be sure to catch motion
				var setConfigParams = new SetConfigParams()
				{
					EntityGuid = m_encoderCaps.Guid
				};

				// Exactly one region is requested for this test.
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_HardwareMotionDetectionRoiCount, 1));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.MotionDetectionParameters_Sensitivity, 40));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.MotionDetectionParameters_Level, 40));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.MotionDetectionParameters_ObjectSize, 80));
				setConfigParams.Params.Add(new ParamValuePair(ParameterType.VideoInput_OSDCharacterStorageSize, 0)); //Prevent error due to OSD Character use overflowing

				var result = await m_extensionWrapper.SetConfigAsync(setConfigParams, cancellationToken);

				if (!result.Succeeded)
				{
					// A failed SetConfig throws, which jumps to the catch below and skips the
					// prompt and the streaming.
					throw new TestCaseException(ResultStatus.Failed, "Set Config failed: " + result.GetDetails());
				}

				await SendConfigRefreshMessage(cancellationToken, "Set one motion zone", 10);

				string message = $"Please create motion in front of the camera. This window will close automatically after {timeout} seconds.";
				// The prompt is shown before streaming starts; its text says it closes after
				// timeout seconds, and the finally block calls Kill so it is closed on every path.
				ClosableMessagebox.Show("User Action requested", message);

				await m_telnetTraceRecorder.Start();

				Command startStreamingCommand = new Command();
				startStreamingCommand.CommandType = CommandType.StartEventAnalytics;
				startStreamingCommand.EntityGuid = m_encoderCaps.Guid;

				await m_extensionWrapper.ConvertAndSendCommandAsync(startStreamingCommand);

				await m_engine.WaitAsync(cancellationToken, timeout, "Streaming motion detection data");

				Command stopStreamingCommand = new Command();
				stopStreamingCommand.CommandType = CommandType.StopEventAnalytics;
				stopStreamingCommand.EntityGuid = m_encoderCaps.Guid;

				await m_extensionWrapper.ConvertAndSendCommandAsync(stopStreamingCommand);
			}
			catch (Exception ex)
			{
				// Every exception, including the TestCaseException thrown above, is passed to
				// GenericHandler together with the result.
				TestCaseException.GenericHandler(ex, testResult, description);
			}
			finally
			{
				ClosableMessagebox.Kill();
				// Stops the recorder and analyzes and prints the traces even when the try block
				// failed.
				await HandleMotionTestResult(testResult);
			}

			return testResult;
		}

		protected virtual async Task HandleMotionTestResult(TestResult testResult)
		{
			var description = new StringBuilder();

			if (m_telnetTraceRecorder == null)
			{
				testResult.Status = ResultStatus.Failed;
			}
			else
			{
				try
				{
					// Stop runs for every status; the trace is analyzed only when nothing earlier
					// moved the status away from Success.
					await m_telnetTraceRecorder.Stop();
										
					if (testResult.Status == ResultStatus.Success)
					{
						var telnetTrace = await m_telnetTraceRecorder.GetTrace();
						var analyzer = GetTelnetTraceAnalyzer(telnetTrace);

						ProcessMotionDetectionResult(testResult, description, analyzer);
					}
					// Logged even when empty, as happens when analysis was skipped.
					Log(description.ToString());
				}
				catch (System.Exception ex)
				{
					LogException(ex, testResult);
				}

				await PrintTelnetTracesAsync(testResult.Status);
			}
		}

		protected virtual MotionDetectionTelnetTraceAnalyzer GetTelnetTraceAnalyzer(string traces)
		{
			// The single analyzer factory used by WaitResponseTrace and both streaming tests, so
			// an override changes how all of them parse traces.
			return new MotionDetectionTelnetTraceAnalyzer(traces);
		}

		protected virtual void ProcessMotionDetectionResult(TestResult testResult,
			StringBuilder description,
			MotionDetectionTelnetTraceAnalyzer analyzer)
		{
			var averages = analyzer.GetAverageMotionDetectionData();
			// Success needs at least one zone with a nonzero average, otherwise the result is a
			// Warning rather than a failure: averages {1: 0, 2: 12} give Success, {1: 0} gives
			// Warning, and an empty set also gives Warning.
			testResult.Status = averages.Count(md => md.Value != 0) > 0 ? ResultStatus.Success : ResultStatus.Warning;

			//Add corresponding 'Zones' description in description
			description.AppendLine("Motion detection data packet received : " + analyzer.CountMotionDetectionData().ToString());
			foreach (var d in averages)
			{
				// Each zone line gets a warning when that zone saw no motion, even if another zone
				// made the test pass.
				description.AppendLine("Average motion on Zone " + d.Key.ToString() + " : " + d.Value.ToString() + "%");
				if (d.Value == 0)
				{
					description.AppendLine("WARNING: No motion detected");
				}
			}
		}

		protected async Task<bool> WaitResponseTrace(CancellationToken cancellationToken, string progressMessage, int motionZonesCount, int motionZonesEnabledCount, StringBuilder errorMessageBuilder)
		{
			bool success = false;
			int timeAwaitedSoFar = 0;
			string errorMessage = string.Empty;
			m_engine.SetProgress($"{progressMessage} > Waiting for responses for {ModifyZonesTimeout} seconds");
			// Progress advances by 100 / ModifyZonesTimeout per failed poll using integer
			// division: a 10 second timeout steps by 10, 30 steps by 3, and anything over 100
			// steps by 0.
			m_engine.ProgressStep = 100 / ModifyZonesTimeout;
			// Polls about once per second; with a 5 second timeout the checks at 0 to 4 seconds
			// elapsed all fail, timeAwaitedSoFar reaches 5000, and the loop ends after five
			// checks.
			while (!success && timeAwaitedSoFar < ModifyZonesTimeout * 1000)
			{
				// The whole recorded trace is re-read and re-parsed on each poll, so responses
				// that arrived at any point since Start count.
				var traces = GetTelnetTraceAnalyzer(await m_telnetTraceRecorder.GetTrace());
				success = traces.ValidateAddMotionZones(motionZonesCount, motionZonesEnabledCount, out errorMessage);

				if (!success)
				{
					timeAwaitedSoFar += 1000;
					// Cancellation is checked before the delay, and Task.Delay with the token also
					// throws if cancellation happens during the wait.
					cancellationToken.ThrowIfCancellationRequested();
					await Task.Delay(1000, cancellationToken);

					m_engine.Progress();
				}
			}
			// The bar is set to 100 whether or not validation passed, since the integer steps may
			// not add up to 100.
			m_engine.ProgressPercentage = 100;
			// Only the error message from the last poll is appended, because each poll overwrites
			// errorMessage.
			errorMessageBuilder.Append(errorMessage);
			return success;
		}

		// Shared texts for the NotSupported log entries, written before any configuration is
		// changed.
		protected const string HARDWARE_MOTION_DETECTION_NOT_SUPPORTED_MESSAGE = "Unit hardware motion detection not supported.";
		protected const string HARDWARE_MOTION_DETECTION_ZONE_NOT_SUPPORTED_MESSAGE = "Unit hardware motion detection zone not supported.";
		protected const string CAMERA_APPLICATION_MOTION_DETECTION_NOT_SUPPORTED_MESSAGE = "Camera application motion detection not supported.";

		// Used as progress prefixes for the enable and disable tests, both in WaitResponseTrace
		// and in the refresh labels.
		protected const string PROGRESS_TEST_NAME_ENABLE_HMD = "Enable HMD";
		protected const string PROGRESS_TEST_NAME_DISABLE_HMD = "Disable HMD";

		// Supplies the Order values in the test attributes and the key passed to SetTelnetTraces;
		// with Undefined at 0, the tests take 1 through 5 in declaration order, from
		// MotionDetection at 1 to StartMotionDetection at 5.
		protected enum TestOrder
		{
			Undefined = 0,
			MotionDetection,
			EnableHardwareMotionDetection,
			DisableHardwareMotionDetection,
			SetAllMotionDetectionZone,
			StartMotionDetection,
			Last,
		}


		//Timeouts
		protected int m_modifyZonesTimeout;
		// Seconds that WaitResponseTrace polls for; the setter replaces zero or negative input
		// with REFRESH_CONFIG_DELAY, so values set through it keep the progress division and the
		// loop bound positive, and -3 becomes 1.
		protected int ModifyZonesTimeout
		{
			get
			{
				return m_modifyZonesTimeout;
			}
			set
			{
				m_modifyZonesTimeout = value > 0 ? value : REFRESH_CONFIG_DELAY;
			}
		}
		// Fallback of 1 second used by the ModifyZonesTimeout setter.
		protected const int REFRESH_CONFIG_DELAY = 1;

		// Set in SetupAsync; every test and helper sends its commands and SetConfig calls to this
		// encoder's Guid.
		protected EntityCaps m_encoderCaps;
		// Cached in SetupAsync from the encoder caps and read by each test as its first check.
		protected bool m_motionDetectionSupported;
		protected bool m_motionDetectionZoneSupported;
	}
}
