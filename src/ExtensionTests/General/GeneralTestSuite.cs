/*
 * Runs the general certification test cases against one unit through the extension wrapper: adding
 * it, reading and logging its capabilities, extracting them to XML (once, or once per capture mode
 * with the results merged), validating them, listing supported resolutions and sending encoder
 * commands. Most cases follow the same order. They parse the configured IP address and ports, add
 * the unit with the configured timeout and read its caps. Some also record telnet traces around
 * the work. All of them except SendEncoderCommand delete the unit in a finally block using the
 * shared m_unitGuid. Exceptions, including malformed configuration, go to
 * TestCaseException.GenericHandler, which sets the result. SendEncoderCommand only works when the
 * suite was built with an extension, and it uses whatever m_unitGuid currently holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using ExtensionWrapper;
using TestCoverageGenerator;
using Genetec.UnitCertificationTool;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using EDCP = Genetec.UnitCertificationTool.ManagedOnlyUtils.EDCP;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Configurable;
using Genetec.UnitCertificationTool.Utils.Logging;
using Genetec.UnitCertificationTool.Utils.Telnet;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces;


namespace ExtensionTests.General
{
    /// <summary>
    /// Registers the suite under the "General" path with suite order 0 and flags it as needing a
    /// person at the console; each test case's own Order comes from the TestOrder enum below.
    /// </summary>
    [TestSuiteDescription(
        Name = "General Suite",
        Description = "Tests general validation settings.",
        Path = "General",
        EDCPTestSuiteIds = new[] {EDCP.TestSuiteId.GD6281_General},
        Order = 0,
        RequiresHumanInteraction = true)]
    public abstract class GeneralTestSuite : ExtensionTestSuite
    {
        // Each value is cast to int to fill the Order of one test description. Undefined and Last
        // are not used by any test case here; Last takes the value 8 implicitly.
        protected enum TestOrder
        {
            Undefined = 0,
            AddUnit = 1,
            GetCaps = 2,
            ExtractCaps = 3,
            ValidateCapabilities = 4,
            SupportedResolutions = 5,
            ExtractCapsMultipleCaptureModes = 6,
            SendEncoderCommand = 7,
            Last
        }

        #region Private Members

        // Assigned only by the constructor that receives an IExtension and null otherwise;
        // SendEncoderCommand checks this to report NotSupported.
        private readonly EncoderCommandTester m_encoderCommandTester;
        // Holds the extension passed to the second constructor; it is used only to build the
        // encoder command tester.
        private readonly IExtension m_asyncExtension;
        // Built from the unit configuration in both constructors; ValidateCapabilities calls
        // Initialize on it before validating.
        protected Genetec.UnitCertificationTool.Utils.CapsValidator m_capsValidator;

        // Milliseconds passed to WaitHandle.WaitOne after each caps extraction in
        // ExtractMultipleCaptureModesCaps; read from "General.ExtractCapsWaitTime".
        protected int ExtractCapsWaitTime { get; set; }
        
        // Milliseconds waited after the software reset command, giving the unit time to come back
        // before extraction.
        protected int ReconnectWaitTime { get; set; }

        // Milliseconds waited after switching the capture mode on all encoders and before the
        // reset is sent.
        protected int ChangeCaptureModeWaitTime { get; set; }
        #endregion

        /// <summary>
        /// General constructor for suites not working with Unit Driver.
        /// </summary>
        protected GeneralTestSuite(TestEngine engine)
            : base(engine)
        {
            // The three wait times are read from the engine configuration exactly as in the
            // extension constructor. This constructor leaves the extension and the encoder command
            // tester null.
            ExtractCapsWaitTime = engine.Config.GetInt("General.ExtractCapsWaitTime");
            ReconnectWaitTime = engine.Config.GetInt("General.ReconnectWaitTime");
            ChangeCaptureModeWaitTime = engine.Config.GetInt("General.ChangeCaptureModeWaitTime");
            m_capsValidator = new Genetec.UnitCertificationTool.Utils.CapsValidator(engine.GetUnitConfig());
        }

        /// <summary>
        /// General constructor for suites using synchronous extension, like Unit Driver.
        /// </summary>
        protected GeneralTestSuite(TestEngine engine, IExtension extension)
            : base(engine)
        {
            // Both arguments are checked before the extension is stored, so a null never reaches
            // the encoder command tester.
            Guard.ArgumentNotNull(engine, nameof(engine));
            Guard.ArgumentNotNull(extension, nameof(extension));
            m_asyncExtension = extension;
            // The tester receives the same extension instance that this suite stores.
            m_encoderCommandTester = new EncoderCommandTester(m_asyncExtension);
            ExtractCapsWaitTime = engine.Config.GetInt("General.ExtractCapsWaitTime");
            ReconnectWaitTime = engine.Config.GetInt("General.ReconnectWaitTime");
            ChangeCaptureModeWaitTime = engine.Config.GetInt("General.ChangeCaptureModeWaitTime");
            m_capsValidator = new Genetec.UnitCertificationTool.Utils.CapsValidator(engine.GetUnitConfig());
        }

        public override async Task SetupAsync(CancellationToken cancellationToken)
        {
            // Yielding makes the rest of SetupAsync run as a continuation instead of synchronously
            // inside the caller's call, before trace initialization.
            await Task.Yield();
            InitializeTraces();
        }

        #region Test Cases

        [TestDescription(
            Name = "AddUnit",
            Description =
                "Etablish connection with unit and retrieve its capabilities. This operation is executed before each test suite.",
            RequirementLevel = TestRequirementLevel.Mandatory,
            Order = (int)TestOrder.AddUnit,
            RequiredCaps = "Always",
            ExtensionOrDriverBased = true,
            RequiredConfigurableParameters = new[] {"General.AddUnitTimeout"})]
        public async Task<AbsTestResult> AddUnit(CancellationToken cancellationToken)
        {
            // The result starts as Success. It is overwritten with the computed status, or by
            // GenericHandler when any step throws.
            TestResult testResult = BuildTestResult(ResultStatus.Success);

            m_engine.ProgressStep = 100;

            try
            {
                #region Configuration validation

                var unitConfig = m_engine.GetUnitConfig();
                // The parsed values are discarded. These calls exist only to throw on a malformed
                // address or a port that is not a number in 0 to 65535 (e.g. "70000" overflows
                // ushort), which the catch turns into a test failure.
                IPAddress.Parse(unitConfig.IPAddress);
                ushort.Parse(unitConfig.HttpPort);
                ushort.Parse(unitConfig.HttpsPort);

                // Recording starts before the unit is added so that the trace covers the whole
                // add. The trace level is narrowed to Info90, Info70 and Warning after
                // SetTelnetTraces runs.
                SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                m_telnetTraceRecorder.TraceLevel = TraceLevel.Info90 | TraceLevel.Info70 | TraceLevel.Warning;
                await m_telnetTraceRecorder.Start();

                // This setting is only reported to the operator; the add below runs the same way
                // whether it is on or off.
                if (GlobalConfigurableParameters
                        .GetInstance()
                        .GetBoolean("Extension.RefuseUnsecureAuthentication"))
                {
                    LogInfo("Extension.RefuseUnsecureAuthentication is enabled. You won't be able to add unit not supporting encrypted authentication scheme");
                }

                #endregion

                int timeout = m_engine.Config.GetInt("General.AddUnitTimeout");
                var addUnitResult =
                    await m_extensionWrapper.AddUnitAsync(unitConfig, cancellationToken, timeout);
                
                // Checked after the add so a cancelled run skips trace evaluation, goes through
                // the catch handler and still deletes the unit in finally.
                cancellationToken.ThrowIfCancellationRequested();

                // The recorder is stopped and given the new unit guid before the full trace is
                // read.
                await m_telnetTraceRecorder.Stop();
                m_unitGuid = addUnitResult.UnitGuid;
                m_telnetTraceRecorder.UnitGuid = m_unitGuid;
                string telnetTrace = await m_telnetTraceRecorder.GetFullTrace();
                
                // A failed add is Failed whatever the traces say. After a successful add, the
                // parsed telnet trace alone decides the status, so traces can still turn a
                // successful add into a failure.
                ResultStatus status =
                    addUnitResult.Succeeded
                        ? ParseTelnetTraces(telnetTrace)
                        : ResultStatus.Failed;
                
                // Any status other than Failed, such as a warning from trace parsing, still logs
                // the success message.
                if (status != ResultStatus.Failed) LogSuccess($"Successfully added unit with guid {m_unitGuid}");

                await PrintTelnetTracesAsync(status);
                testResult.Status = status;
            }
            catch (Exception e)
            {
                TestCaseException.GenericHandler(this, e, testResult);
            }
            finally
            {
                // Stop may already have run in the try block; it is called again here so the
                // recorder also stops when an exception skipped that call. The null check covers a
                // recorder that was never assigned.
                if (m_telnetTraceRecorder != null)
                    await m_telnetTraceRecorder.Stop();

                // The unit is deleted in every outcome. If the add threw before m_unitGuid was
                // assigned here, the guid still holds the value left by an earlier test.
                await m_extensionWrapper.DeleteUnitAsync(m_unitGuid);
            }

            return testResult;
        }
        
        [TestDescription(
            Name = "GetCapabilities",
            Description = "Retrieve capabilities of the unit and print them. " +
                           "These capabilities include network settings, general unit info (firmware, DHCP...), " +
                           "supported events, IO pins, audio, PTZ, imaging, playback. " +
                           "They are needed for most test cases.",
            RequirementLevel = TestRequirementLevel.Mandatory,
            Order = (int)TestOrder.GetCaps,
            EDCPTestCaseId = 1,
            SatisfiedConstraints = new[] { TestConstraintId.MediaTunnelingTCP, TestConstraintId.All },
            RequiredCaps = "Always",
            ExtensionOrDriverBased = true,
            TestStability = TestStability.Critical,
            RequiredConfigurableParameters = new[] { "General.AddUnitTimeout" })]
        public async Task<AbsTestResult> GetCaps(CancellationToken cancellationToken)
        {
            TestResult testResult = BuildTestResult(ResultStatus.Success);

            // Starts as an unsuccessful result so that a failed add falls through to the failure
            // branch below without a separate flag.
            GetCapsExtensionWrapperResult getCapsResult = new GetCapsExtensionWrapperResult(false);

            try
            {
                #region Configuration validation

                var unitConfig = m_engine.GetUnitConfig();
                // The address and HTTP port are kept only for the add-failure log; the HTTPS port
                // is parsed just to reject a malformed value.
                IPAddress ipAddress = IPAddress.Parse(unitConfig.IPAddress);
                ushort httpPort = ushort.Parse(unitConfig.HttpPort);
                ushort.Parse(unitConfig.HttpsPort);

                // Stores the HTTPS choice from the unit configuration in the shared m_useHttps
                // field.
                m_useHttps = unitConfig.UseHttps;
                
                SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                await m_telnetTraceRecorder.Start();

                #endregion

                // Progress steps of 25 and then 75 split this test into adding the unit and
                // reading its caps.
                m_engine.ProgressStep = 25;
                int timeout = m_engine.Config.GetInt("General.AddUnitTimeout");
                var addUnitResult =
                    await m_extensionWrapper.AddUnitAsync(unitConfig, cancellationToken, timeout);

                cancellationToken.ThrowIfCancellationRequested();

                if (addUnitResult.Succeeded)
                {
                    m_unitGuid = addUnitResult.UnitGuid;
                    m_engine.ProgressStep = 75;

                    getCapsResult = await m_extensionWrapper.GetCapsAsync(m_unitGuid, cancellationToken);
                    
                    // Encryption is set after the caps are read, to full or none depending on
                    // m_addUnitWithEncryption.
                    await SetEncryption(
                        m_addUnitWithEncryption ? EncryptionType.FullEncryption : EncryptionType.NoEncryption,
                        cancellationToken);
                    
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    // On a failed add, getCapsResult keeps its initial unsuccessful value, so the
                    // test is marked Failed further down.
                    LogAddUnitFailed(ipAddress, httpPort, addUnitResult.GetDetails(), true);
                }

                // The recorder is stopped before the caps are logged, so the serialization work
                // below is not part of the trace.
                await m_telnetTraceRecorder.Stop();

                if (getCapsResult.Succeeded)
                {
                    // The caps are kept in the shared m_unitCaps field. The firmware version is
                    // copied only when the unit reports that parameter.
                    m_unitCaps = getCapsResult.UnitCaps;

                    if (m_unitCaps.Params.TryGetValue(ParameterType.FirmwareVersion, out var unitFirmwareVersion))
                        CameraFirmwareVersion = unitFirmwareVersion;

                    m_telnetTraceRecorder.UnitGuid = m_unitGuid;

                    // The caps are serialized to XML through a StringWriter only so that they can
                    // be written to the log in readable form.
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(EntityCaps));
                    using (var swriter = new StringWriter())
                    {
                        xmlSerializer.Serialize(swriter, m_unitCaps);
                        Log("Capabilities detected for this unit:" + Environment.NewLine + swriter);
                    }

                    // When caps were read, the parsed trace sets the final status, replacing the
                    // initial Success.
                    string telnetTrace = await m_telnetTraceRecorder.GetTrace();
                    testResult.Status = ParseTelnetTraces(telnetTrace);
                }
                else
                {
                    testResult.Status = ResultStatus.Failed;
                    LogFailure(getCapsResult.GetDetails());
                }

                // Traces are printed with ResultStatus.Null rather than the test status used in
                // AddUnit.
                await PrintTelnetTracesAsync(ResultStatus.Null);
            }
            catch(Exception e)
            {
                TestCaseException.GenericHandler(this, e, testResult);
            }
            finally
            {
                if (m_telnetTraceRecorder != null)
                    await  m_telnetTraceRecorder.Stop();

                await m_extensionWrapper.DeleteUnitAsync(m_unitGuid);
            }

            return testResult;
        }

        [TestDescription(
            Name = "ExtractCapabilities",
            Description = "Extract capabilities from the unit and dump them in temporary directory for import",
            RequirementLevel = TestRequirementLevel.Mandatory,
            Order = (int)TestOrder.ExtractCaps,
            RequiredCaps = "Always",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ExtractCaps(CancellationToken cancellationToken)
        {
            // This local status is copied to the result only if no exception occurs; otherwise
            // GenericHandler decides the result.
            ResultStatus status = ResultStatus.Success;

            TestResult testResult = BuildTestResult(ResultStatus.Success);

            m_engine.ProgressStep = 50;

            try
            {
                #region Configuration validation

                var unitConfig = m_engine.GetUnitConfig();
                IPAddress.Parse(unitConfig.IPAddress);
                ushort.Parse(unitConfig.HttpPort);

                #endregion
                
                // Adding the unit and reading its caps are delegated to AddUnitAndGetCaps with
                // extraction enabled; if it returns false the test is Failed and nothing is
                // extracted.
                if (await AddUnitAndGetCaps(cancellationToken, extractCaps: true))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Extraction writes into the directory returned by GetTemporaryDirectory,
                    // which is then searched for XML files.
                    string capsOutputFolder = GetTemporaryDirectory();
                    await m_extensionWrapper.ExtractCapsAsync(m_unitGuid, capsOutputFolder);
                    // Waits up to one second for the files to land, returning early if
                    // cancellation is signalled; the next call then throws in that case.
                    cancellationToken.WaitHandle.WaitOne(1000);
                    cancellationToken.ThrowIfCancellationRequested();

                    string[] capsResultFilenames = Directory.GetFiles(capsOutputFolder, "*.xml");

                    if (capsResultFilenames.Any())
                    {
                        //Do not directly return the file path because we don't have full ownership of this file.
                        string fileContent = null;
                        // Only the first XML file found is read and saved; any others in the
                        // folder are ignored.
                        string filename = capsResultFilenames[0];
                        try
                        {
                            fileContent = File.ReadAllText(filename);
                        }
                        catch (Exception e)
                        {
                            // A read error leaves fileContent null, so the save branch below is
                            // skipped and the status stays Failed.
                            status = ResultStatus.Failed;
                            LogFailure(e.Message);
                        }

                        if (!string.IsNullOrEmpty(fileContent))
                        {
                            // A copy goes to the log directory. The logged text has "\r\r\n"
                            // collapsed to "\r\n" so that each line ending appears once.
                            SaveCapsInLogDirectory(filename);
                            status = ResultStatus.Success;
                            Log(fileContent.Replace("\r\r\n", "\r\n"));
                        }
                    }
                    else
                    {
                        status = ResultStatus.Failed;
                        LogFailure("Extracted caps not found.");
                    }
                }
                else
                {
                    status = ResultStatus.Failed;
                }
                testResult.Status = status;
            }
            catch (Exception e)
            {
                TestCaseException.GenericHandler(this, e, testResult);
            }
            finally
            {
                // No telnet recorder is used in this test, so cleanup only deletes the unit.
                await m_extensionWrapper.DeleteUnitAsync(m_unitGuid);
            }

            return testResult;
        }

        [TestDescription(
            Name = "ExtractMultipleCaptureModesCaps",
            Description =
                "Tests extracting capabilities from a unit for import using multiple capture modes if available",
            RequirementLevel = TestRequirementLevel.Optional,
            Order = (int)TestOrder.ExtractCapsMultipleCaptureModes,
            ExtensionOrDriverBased = true,
            RequiredConfigurableParameters = new[]
            {
                "General.AddUnitTimeout",
                "General.ExtractCapsWaitTime",
                "General.ReconnectWaitTime",
                "General.ChangeCaptureModeWaitTime"
            })]
        public virtual async Task<AbsTestResult> ExtractMultipleCaptureModesCaps(CancellationToken cancellationToken)
        {
            ResultStatus status = ResultStatus.Success;

            TestResult testResult = BuildTestResult(ResultStatus.Success);

            // A small initial step is advanced once; the step is recomputed below once the number
            // of capture modes is known.
            m_engine.ProgressStep = 5;
            m_engine.Progress();

            try
            {
                #region Configuration validation

                var unitConfig = m_engine.GetUnitConfig();
                IPAddress ipAddress = IPAddress.Parse(unitConfig.IPAddress);
                ushort httpPort = ushort.Parse(unitConfig.HttpPort);
                ushort.Parse(unitConfig.HttpsPort);

                #endregion

                // All iterations extract into this single folder, so the files for every capture
                // mode accumulate there for merging.
                string capsOutputFolder = GetTemporaryDirectory();

                int timeout = m_engine.Config.GetInt("General.AddUnitTimeout");
                var addUnitResult =
                    await m_extensionWrapper.AddUnitAsync(unitConfig, cancellationToken, timeout);
                
                // Starts unsuccessful so that a failed add skips the capture-mode loop but still
                // reaches the file search below.
                GetCapsExtensionWrapperResult capsResult = new GetCapsExtensionWrapperResult(false);

                if (addUnitResult.Succeeded)
                {
                    m_unitGuid = addUnitResult.UnitGuid;
                    capsResult = await m_extensionWrapper.GetCapsAsync(m_unitGuid, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    // The status is set to Failed here directly because the file search below can
                    // otherwise leave it at Success.
                    status = ResultStatus.Failed;
                    LogAddUnitFailed(ipAddress, httpPort, addUnitResult.GetDetails(), true);
                }

                CapsExtractionTestsHelpers helper = new CapsExtractionTestsHelpers();

                int numberOfCaptureModes = 0;
                if (capsResult.Succeeded)
                {
                    if (capsResult.UnitCaps.Params.TryGetValue(ParameterType.FirmwareVersion, out var unitFirmwareVersion))
                        CameraFirmwareVersion = unitFirmwareVersion;

                    // The helper computes the largest number of capture modes across the unit's
                    // encoders; the loop runs once per mode.
                    numberOfCaptureModes = helper.GetMaximumNumberOfCaptureModes(capsResult.UnitCaps);

                    if (numberOfCaptureModes > 1)
                    {
                        // Three tests are being run with this increment
                        double testsRun = 3.0;
                        // Spreads the progress left below 90 across three Progress calls per mode.
                        // For example, at 10 percent with 4 modes, (90 - 10) / (4 * 3) = 6.67,
                        // which the cast truncates to 6.
                        m_engine.ProgressStep = (int)((90 - m_engine.ProgressPercentage) / (numberOfCaptureModes * testsRun));
                    }
                    else
                    {
                        // With 0 modes the loop does not run at all; with 1 it runs once, using
                        // the initial step of 5.
                        LogInfo("There is only 0 or 1 available capture mode.");
                    }

                    // For each mode, the loop sets that mode on every encoder through m_extension,
                    // waits, resets the unit, waits for it to reconnect, then extracts caps into
                    // the shared folder.
                    for (int captureModeId = 0; captureModeId < numberOfCaptureModes; ++captureModeId)
                    {
                        m_engine.Progress();

                        // For some units, a unit reset is required for the change to be correctly set
                        helper.SetCaptureModeForAllEncoders(m_extension, capsResult.UnitCaps, captureModeId);

                        // Cancellation only cuts these waits short; the loop does not check the
                        // token, so the remaining iterations still run.
                        cancellationToken.WaitHandle.WaitOne(ChangeCaptureModeWaitTime);

                        m_engine.Progress();

                        // The reset targets the unit guid taken from the caps, not m_unitGuid.
                        Command command = new Command
                        {
                            EntityGuid = capsResult.UnitCaps.Guid,
                            CommandType = CommandType.SoftwareReset
                        };

                        await m_extensionWrapper.ConvertAndSendCommandAsync(command);

                        cancellationToken.WaitHandle.WaitOne(ReconnectWaitTime);

                        m_engine.Progress();

                        await m_extensionWrapper.ExtractCapsAsync(m_unitGuid, capsOutputFolder);

                        cancellationToken.WaitHandle.WaitOne(ExtractCapsWaitTime);
                    }     
                }
                else
                {
                    LogFailure(capsResult.GetDetails());
                }

                // Progress is set to 90 after the loop whether or not every iteration ran.
                m_engine.ProgressPercentage = 90;

                // Every XML file produced by the iterations is collected here.
                string[] capsResultFilenames = Directory.GetFiles(capsOutputFolder, "*.xml");

                if (capsResultFilenames.Any())
                {
                    //Add all resolutions from every file into the first file
                    if (!helper.AddResolutionsFromFiles(capsResultFilenames))
                    {
                        //Continue to save the merged XML even if merging fails to cause a failure.
                        //Better to see the failure than a lack of files.
                        LogFailure("Merging the different resolutions failed.");
                    }

                    // Do not directly return the file path because we don't have full ownership of this file.
                    string filename = helper.GetMergedExtractedCaps();
                    // An empty merged file path is only logged as a failure; the status is left as
                    // it was.
                    if (!string.IsNullOrEmpty(filename))
                    {
                        SaveCapsInLogDirectory(filename);
                    }
                    else
                    {
                        LogFailure("Producing the merged caps extraction file failed.");
                    }
                }
                else
                {
                    status = ResultStatus.Failed;
                    LogFailure("Extracted caps not found.");
                }

                m_engine.ProgressPercentage = 100;

                // Status is Failed only when the add failed or no XML was found.
                testResult.Status = status;
            }
            catch (Exception e)
            {
                TestCaseException.GenericHandler(this, e, testResult);
            }
            finally
            {
                await m_extensionWrapper.DeleteUnitAsync(m_unitGuid);
            }

            return testResult;
        }

        // Copies an extracted caps file to the test log folder under the name "<LogPrefix>_<source
        // name>_<timestamp>.xml". For example, a source "caps.xml" with prefix "Run1" becomes
        // "Run1_caps_<timestamp>.xml".
        protected void SaveCapsInLogDirectory(string xmlCapsSrcFilePath)
        {
            StringBuilder st = new StringBuilder();
            st.Append(TestOptions.Instance.TestLogSaveLocation);
            st.Append(Path.DirectorySeparatorChar);
            st.Append(m_engine.LogPrefix);
            st.Append("_");
            st.Append(Path.GetFileNameWithoutExtension(xmlCapsSrcFilePath));
            st.Append("_");
            st.Append(GlobalLogger.GetDateTime().ToFileFriendly());
            st.Append(".xml");

            try
            {
                // Overwrite is allowed, so a file that already has the same generated name is
                // replaced.
                File.Copy(xmlCapsSrcFilePath, st.ToString(), true);
            }
            catch (Exception exception)
            {
                // Copy failures become a Debug-level OperationFailed event instead of an
                // exception, so the caller's test status is not affected.
                OnTestEvent(this, new TestEventInfo(TestEventType.OperationFailed, "Unable to save XML Caps :" + exception.Message, LogLevel.Debug));
            }
        }

        [TestDescription(
            Name = "ValidateCapabilities",
            Description = "Compares capabilities obtained by the extension to the capabilities reported by the unit.",
            RequirementLevel = TestRequirementLevel.Mandatory,
            Order = (int)TestOrder.ValidateCapabilities,
            ExtensionOrDriverBased = true,
            RequiredConfigurableParameters = new[]
            {
                "General.AddUnitTimeout"
            })]
        public virtual async Task<AbsTestResult> ValidateCapabilities(CancellationToken cancellationToken)
        {
            TestResult testResult = BuildTestResult(ResultStatus.Success);

            try
            {
                #region Configuration validation

                var unitConfig = m_engine.GetUnitConfig();

                IPAddress ipAddress = IPAddress.Parse(unitConfig.IPAddress);
                ushort httpPort = ushort.Parse(unitConfig.HttpPort);
                ushort.Parse(unitConfig.HttpsPort);

                #endregion

                #region Add unit

                // Progress steps of 25 and then 50 mark adding the unit and reading caps; the step
                // names are shown to the operator.
                m_engine.ProgressStep = 25;
                m_engine.ProgressStepName = "ValidateCapabilities: Adding unit";
                int timeout = m_engine.Config.GetInt("General.AddUnitTimeout");
                var addUnitResult =
                    await m_extensionWrapper.AddUnitAsync(unitConfig, cancellationToken, timeout);

                cancellationToken.ThrowIfCancellationRequested();

                GetCapsExtensionWrapperResult getCapsResult= new GetCapsExtensionWrapperResult( false);

                // Unlike AddUnit and GetCaps, recording starts after the add, so the trace covers
                // only GetCaps and validation. The trace is stopped but never parsed in this test.
                SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                await m_telnetTraceRecorder.Start();

                if (addUnitResult.Succeeded)
                {
                    m_unitGuid = addUnitResult.UnitGuid;

                    m_engine.ProgressStep = 50;
                    m_engine.ProgressStepName = "ValidateCapabilities: Getting capabilities";
                    getCapsResult = await m_extensionWrapper.GetCapsAsync(m_unitGuid, cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    // The status is set to Failed here, and getCapsResult stays unsuccessful,
                    // which keeps the validation branch from running.
                    testResult.Status = ResultStatus.Failed;
                    LogAddUnitFailed(ipAddress, httpPort, addUnitResult.GetDetails(), true);
                }

                #endregion

                if (getCapsResult.Succeeded)
                {
                    if (getCapsResult.UnitCaps.Params.TryGetValue(ParameterType.FirmwareVersion, out var unitFirmwareVersion))
                        CameraFirmwareVersion = unitFirmwareVersion;
                    m_engine.ProgressStepName = "ValidateCapabilities: Validating capabilities";

                    // The validator fills this map, keyed by entity, with the capabilities it
                    // could not confirm for that entity.
                    var invalidCapabilities = new Dictionary<EntityCaps, List<InvalidCapability>>();

                    try
                    {
                        // An HTTP client failure during initialization is logged but does not stop
                        // the test; validation still runs afterwards.
                        await m_capsValidator.Initialize();
                    }

                    catch (HttpClientException e)
                    {
                        LogFailure(e.Description + e.Details + Environment.NewLine);
                    }

                    try
                    {
                        // The pass or fail status comes from the validator's return value. The
                        // logging below depends separately on whether any invalid entries were
                        // collected.
                        testResult.Status = m_capsValidator.ValidateEntityCaps(getCapsResult.UnitCaps,
                            invalidCapabilities ) ? ResultStatus.Success : ResultStatus.Failed;

                        if (invalidCapabilities.Count > 0)
                        {
                            foreach (var item in invalidCapabilities)
                            {
                                LogAppend($"FAILURE: {item.Key.Type} {item.Key.Name}: Some capabilities are invalid or couldn't be verified");
                                foreach (InvalidCapability invalidCapability in item.Value)
                                    LogAppend(invalidCapability.ToString(), MinimumExtentedLogLevel);
                            }
                        }
                        else
                        {
                            LogSuccess("All capabilities are valid.");
                        }
                    }
                    catch (NotImplementedException)
                    {
                        // A validator that throws NotImplementedException marks the test
                        // NotSupported rather than Failed.
                        testResult.Status = ResultStatus.NotSupported;
                        LogFailure("Test is not currently supported by the tool.");
                    }
                }
                else
                {
                    testResult.Status = ResultStatus.Failed;
                    LogFailure(getCapsResult.GetDetails());
                }

                // Stop is repeated in finally, so the recorder is also stopped when an exception
                // skips this call.
                await m_telnetTraceRecorder.Stop();
            }
            catch (Exception e)
            {
                TestCaseException.GenericHandler(this, e, testResult);
            }
            finally
            {
                if (m_telnetTraceRecorder != null)
                    await m_telnetTraceRecorder.Stop();
                await m_extensionWrapper.DeleteUnitAsync(m_unitGuid);
            }

            return testResult;
        }

        [TestDescription(
            Name = "SupportedResolutions",
            Description = "Check if unit returns its resolutions list. GUCT supports any resolution returned by the unit.",
            RequirementLevel = TestRequirementLevel.Mandatory,
            Order = (int)TestOrder.SupportedResolutions,
            RequiredCaps = "Always",
            ExtensionOrDriverBased = true,
            RequiredConfigurableParameters = new[] { "General.AddUnitTimeout" })]
        public async Task<AbsTestResult> SupportedResolutions(CancellationToken cancellationToken)
        {
            TestResult testResult = BuildTestResult(ResultStatus.Success);

            try
            {
                #region Configuration validation

                var unitConfig = m_engine.GetUnitConfig();

                IPAddress ipAddress = IPAddress.Parse(unitConfig.IPAddress);
                ushort httpPort = ushort.Parse(unitConfig.HttpPort);
                ushort.Parse(unitConfig.HttpsPort);

                #endregion

                #region Add unit

                // This test follows the same add and read sequence as ValidateCapabilities, with
                // its own progress step names.
                m_engine.ProgressStep = 25;
                m_engine.ProgressStepName = "SupportedResolutions: Adding unit";
                int timeout = m_engine.Config.GetInt("General.AddUnitTimeout");
                var addUnitResult =
                    await m_extensionWrapper.AddUnitAsync(unitConfig, cancellationToken, timeout);

                cancellationToken.ThrowIfCancellationRequested();

                GetCapsExtensionWrapperResult getCapsResult = new GetCapsExtensionWrapperResult(false);

                SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                await m_telnetTraceRecorder.Start();

                if (addUnitResult.Succeeded)
                {
                    m_unitGuid = addUnitResult.UnitGuid;

                    m_engine.ProgressStep = 50;
                    m_engine.ProgressStepName = "SupportedResolutions: Getting capabilities";
                    getCapsResult = await m_extensionWrapper.GetCapsAsync(m_unitGuid, cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    // The status is set to Failed here, and the unsuccessful getCapsResult also
                    // fails the check below.
                    testResult.Status = ResultStatus.Failed;
                    LogAddUnitFailed(ipAddress, httpPort, addUnitResult.GetDetails(), true);
                }
                #endregion
                #region Validate resolutions

                if(!getCapsResult.Succeeded)
                {
                    testResult.Status = ResultStatus.Failed;
                    LogFailure(getCapsResult.GetDetails());
                }
                else
                {
                    m_unitCaps = getCapsResult.UnitCaps;
                    if (m_unitCaps.Params.TryGetValue(ParameterType.FirmwareVersion, out var unitFirmwareVersion))
                        CameraFirmwareVersion = unitFirmwareVersion;
                    bool isResolutionGettingError = false;
                    HashSet<string> resolutionSet = new HashSet<string>();
                    // Only video encoders under camera sub-entities are inspected; encoders
                    // without a Resolution parameter are skipped silently.
                    foreach (EntityCaps subEntity in m_unitCaps.SubEntities.Where(c => c.Type == EntityType.Camera))
                    {
                        foreach (EntityCaps encoder in subEntity.SubEntities.Where(c => c.Type == EntityType.VideoEncoder))
                        {
                            if (encoder.Params.TryGetValue(ParameterType.Resolution, out var resolution))
                            {
                                if (string.IsNullOrEmpty(resolution.Value))
                                {
                                    // An empty list fails the test unless the encoder explicitly
                                    // reports IsCodecSwitchable as false. A missing
                                    // IsCodecSwitchable parameter counts as switchable.
                                    if (!encoder.Params.TryGetValue(ParameterType.IsCodecSwitchable, out bool isCodecSwitchable) || isCodecSwitchable)
                                    {
                                        LogFailure($"Stream '{encoder.Name}' returned an empty resolution list.");
                                        isResolutionGettingError = true;
                                    }
                                    else
                                    {
                                        LogInfo($"Stream '{encoder.Name}' returned an empty resolution list, but it is not shown. This stream might not support codec change.");
                                    }
                                }
                                else
                                {
                                    // The value is a comma-separated list. For example,
                                    // "1920x1080,1280x720" adds two entries, and the set keeps one
                                    // copy of a resolution that several encoders share. Entries
                                    // are not trimmed, so " 1280x720" would be a separate entry.
                                    foreach (string res in resolution.Value.Split(','))
                                    {
                                        resolutionSet.Add(res);
                                    }
                                }
                            }
                        }
                    }
                    // Any empty list that counts as an error fails the whole test, and no
                    // resolution list is printed.
                    if (isResolutionGettingError)
                    {
                        testResult.Status = ResultStatus.Failed;
                    }
                    else
                    {
                        LogAppend("Supported resolutions:");
                        // The set has no order, so the resolutions are sorted by
                        // Helpers.OrderResolutions before they are printed one per line.
                        List<string> sortedResolutions = Helpers.OrderResolutions(resolutionSet);
                        testResult.Status = ResultStatus.Success;
                        StringBuilder allResolution = new StringBuilder();
                        foreach (string resolution in sortedResolutions)
                        {
                            allResolution.AppendLine(resolution);
                        }
                        Log(allResolution.ToString(), MinimumExtentedLogLevel);
                        // This message asks the operator to check the network capture by hand; the
                        // code does not check it.
                        Log("Validate that there were no problems in the wireshark trace.");
                    }
                }
                #endregion

                await m_telnetTraceRecorder.Stop();
            }
            catch (Exception e)
            {
                TestCaseException.GenericHandler(this, e, testResult);
            }
            finally
            {
                if (m_telnetTraceRecorder != null)
                    await m_telnetTraceRecorder.Stop();
                await m_extensionWrapper.DeleteUnitAsync(m_unitGuid);
            }

            return testResult;
        }

        [TestDescription(
            Name = "SendEncoderCommand",
            Description = "Send encoder command test suite",
            RequirementLevel = TestRequirementLevel.Elective,
            Order = (int)TestOrder.SendEncoderCommand,
            RequiredCaps = "Video/EncoderCommands",
            ExtensionOrDriverBased = true,
            RequiredConfigurableParameters = new[] { "General.AddUnitTimeout" })]
        public async Task<AbsTestResult> SendEncoderCommand(CancellationToken cancellationToken)
        {
            TestResult testResult = BuildTestResult(ResultStatus.Success);

            // Only the suite built with an extension, like the unit driver, has the encoder commands.
            if (m_encoderCommandTester == null)
                return testResult.SetStatus(HandleSendEncoderCommandStatus(ResultStatus.NotSupported));
            // The unit is not added here; the commands go to whatever guid m_unitGuid currently
            // holds.
            AbsTestResult encoderCommandResult = await m_encoderCommandTester.SendEncoderCommandsAsync(m_unitGuid);
            testResult.Status = HandleSendEncoderCommandStatus(encoderCommandResult.Status);
            return testResult;
        }
        #endregion
        
        // Maps an encoder command status to the final status and logs it. Failed and NotSupported
        // pass through with their own messages; any other value, including ResultStatus.Null,
        // becomes Success.
        private ResultStatus HandleSendEncoderCommandStatus(ResultStatus status)
        {
            if (status == ResultStatus.Failed)
            {
                LogFailure("Send encoder command failed.");
                return ResultStatus.Failed;
            }
            if (status == ResultStatus.NotSupported)
            {
                LogNotSupported("Send Encoder command not supported.");
                return ResultStatus.NotSupported;
            }
            
            LogSuccess("Send Encoder Command successed.");
            return ResultStatus.Success;
        }
    }
}
