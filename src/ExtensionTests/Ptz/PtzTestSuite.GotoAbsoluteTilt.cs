/*
 * Runs absolute tilt moves on each PTZ motor of the unit. For every motor it reads the tilt limits
 * and commands moves to the minimum, a middle value and the maximum. After each move it waits,
 * reads back the position and checks for movement against the previous reading. Telnet traces are
 * recorded across all motors and then scanned with an error pattern, which can fail an otherwise
 * passing run. The recorder is started only when capabilities exist, but the finally block prints
 * traces on every exit path, including early returns and exceptions.
 */
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ExtensionWrapper;
using UnitDriverCommon;

namespace ExtensionTests.Ptz
{
    /// <summary>
    /// PTZ tests.
    /// </summary>
    public partial class PtzTestSuite : ExtensionTestSuite
    {
        [TestDescription(Name = nameof(GotoAbsoluteTilt), Description = "For each PTZ motor, goto absolute tilt of the minimum, middle and maximum tilt.",
                         RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.GotoAbsoluteTilt, ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> GotoAbsoluteTilt(CancellationToken cancellationToken)
        {
            // Status starts as Success and is only lowered below, by coordinate-read failures,
            // UpdateResultStatus, the trace check or the exception handler.
            TestResult testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription())
            {
                Status = ResultStatus.Success
            };

            try
            {
                // A null or empty capability list is reported as NotSupported rather than as a
                // failure.
                if (m_ptzCaps != null && m_ptzCaps.Any())
                {
                    SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                    // Recording spans all motors, so the single trace check after the loop covers
                    // every move.
                    await m_telnetTraceRecorder.Start();

                    foreach (EntityCaps cap in m_ptzCaps)
                    {
                        // Cancellation is checked before each motor, so a cancelled run never
                        // starts a new motor's sequence.
                        cancellationToken.ThrowIfCancellationRequested();

                        int minTilt = 0;
                        int maxTilt = 0;

                        // The position before any move is the baseline for the first movement
                        // check; if it is null, that check is skipped.
                        PtzNormalizedCoordinates initialCoordinates = await GetPtzPosition(cap, cancellationToken);

                        // The zero initializers are overwritten here because the value is an out
                        // parameter; these limits become the minimum and maximum targets.
                        cap.Params[ParameterType.MinTilt].TryGetIntValue(out minTilt);
                        cap.Params[ParameterType.MaxTilt].TryGetIntValue(out maxTilt);

                        // Testing minimum tilt
                        LogAppend("Testing PTZ motor: " + cap.Name, 0);

                        // A fresh list for each motor; entries 0, 1 and 2 hold the minimum, middle
                        // and maximum results in that order, which the index lookups below rely
                        // on.
                        List<ResultStatus> results = new List<ResultStatus>();
                        results.Add(await ExecuteGotoAbsolute(20, minTilt, cap));

                        // WaitOne returns early when the token is cancelled, and the next line
                        // then throws, so a cancel does not wait out the full timeout.
                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();

                        PtzNormalizedCoordinates newCoordinates = await GetPtzPosition(cap, cancellationToken);

                        if (newCoordinates != null && initialCoordinates != null)
                        {
                            if (results[0] == ResultStatus.Success)
                            {
                                // The last argument tells whether the start was already within one
                                // unit of the target; for example, start 44.6 and target 45 differ
                                // by 0.4, giving true. The baseline then advances, so the next
                                // step compares against this position.
                                IsPtzMovementDetected(newCoordinates, initialCoordinates, 1,
                                    Math.Abs(initialCoordinates.LegacyTiltValue - minTilt) < 1d);
                                initialCoordinates = newCoordinates;
                            }
                        }
                        else
                        {
                            // Missing coordinates fail the test only when the motor claims support
                            // for reading them; otherwise the movement check is silently skipped.
                            if (IsPtzCommandSupported(cap, ParameterType.GetPtzCoordinates))
                            {
                                testResult.Status = ResultStatus.Failed;
                                LogFailure("Could not retrieve PTZ coordinates.");
                            }
                        }

                        Log($"Testing minimum tilt {minTilt}... {results[0]}");

                        if (InterruptAtFirstError)
                        {
                            // With early interruption, the results so far are folded into the
                            // status after each step; returning here still runs the finally block.
                            UpdateResultStatus(results, testResult);
                            if (testResult.Status == ResultStatus.Failed)
                                return testResult;
                        }

                        // The value computed from both limits becomes the middle target.
                        int middleTilt = GetCorrectedPtzDegree(minTilt, maxTilt, 2);

                        results.Add(await ExecuteGotoAbsolute(20, middleTilt, cap));

                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();

                        newCoordinates = await GetPtzPosition(cap, cancellationToken);

                        if (newCoordinates != null && initialCoordinates != null)
                        {
                            if (results[1] == ResultStatus.Success)
                            {
                                IsPtzMovementDetected(newCoordinates, initialCoordinates, 1,
                                    Math.Abs(initialCoordinates.LegacyTiltValue - middleTilt) < 1d);
                                initialCoordinates = newCoordinates;
                            }
                        }
                        else
                        {
                            if (IsPtzCommandSupported(cap, ParameterType.GetPtzCoordinates))
                            {
                                testResult.Status = ResultStatus.Failed;
                                LogFailure("Could not retrieve PTZ coordinates.");
                            }
                        }

                        Log($"Testing middle Tilt {middleTilt}... {results[1]}");

                        if (InterruptAtFirstError)
                        {
                            UpdateResultStatus(results, testResult);
                            if (testResult.Status == ResultStatus.Failed)
                                return testResult;
                        }

                        // Testing maximum tilt
                        results.Add(await ExecuteGotoAbsolute(20, maxTilt, cap));

                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();

                        newCoordinates = await GetPtzPosition(cap, cancellationToken);

                        if (newCoordinates != null && initialCoordinates != null)
                        {
                            if (results[2] == ResultStatus.Success)
                            {
                                // The baseline is not advanced after this step because it is the
                                // last comparison for this motor.
                                IsPtzMovementDetected(newCoordinates, initialCoordinates, 1,
                                    Math.Abs(initialCoordinates.LegacyTiltValue - maxTilt) < 1d);
                            }
                        }
                        else
                        {
                            if (IsPtzCommandSupported(cap, ParameterType.GetPtzCoordinates))
                            {
                                testResult.Status = ResultStatus.Failed;
                                LogFailure("Could not retrieve PTZ coordinates.");
                            }
                        }

                        Log($"Testing maximum tilt {maxTilt}... {results[2]}");

                        // Without early interruption, this is where the motor's three results
                        // first affect the status.
                        UpdateResultStatus(results, testResult);
                    }

                    // check trace for error
                    string traces = await m_telnetTraceRecorder.GetTrace();
                    // Any match of the error pattern anywhere in the recorded trace fails the
                    // test, even if every move succeeded.
                    if (m_traceErrorMatch.Match(traces).Success)
                    {
                        testResult.Status = ResultStatus.Failed;
                    }
                }
                else
                {
                    LogNotSupported("PTZ capabilities list is null.");
                    testResult.Status = ResultStatus.NotSupported;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including the cancellation thrown above, are turned into the test
                // result by the shared handler instead of propagating.
                TestCaseException.GenericHandler(this, ex, testResult);
            }
            finally
            {
                // This runs on every exit path; Stop is skipped when the recorder field is null.
                await PrintTelnetTracesAsync(ResultStatus.Warning);
                if (m_telnetTraceRecorder != null) await m_telnetTraceRecorder.Stop();
            }

            return testResult;
        }
    }
}
