/*
 * Runs a PTZ pan test on each motor in the capability list. For each motor it reads the pan goto
 * minimum and maximum, then issues three relative pan moves with zero tilt: the minimum, a
 * midpoint and the maximum. After each move it waits a fixed timeout, reads the position back and
 * compares it with the previous reading. The status of each move is collected in a list and folded
 * into the shared result, either after every step or once per motor. Telnet traces are recorded
 * during the run, and the test fails if the trace matches the error pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable CA1303 // Do not pass literals as localized parameters
#pragma warning disable CA1062 // Validate arguments of public methods

namespace ExtensionTests.Ptz
{
    public partial class PtzTestSuite : ExtensionTestSuite
    {
        [TestDescription(Name = nameof(GotoRelativePan), Description = "For each PTZ motor, goto relative pan of the minimum, middle and maximum pan.",
                         RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.GotoRelativePan, ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> GotoRelativePan(CancellationToken cancellationToken)
        {
            // Starts as Success; the code below lowers it to Failed or NotSupported directly, or
            // through UpdateResultStatus and the exception handler.
            var testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription())
            {
                Status = ResultStatus.Success,
            };

            try
            {
                // A null or empty capability list goes to the NotSupported branch without starting
                // trace recording.
                if (m_ptzCaps is not null && m_ptzCaps.Any())
                {
                    // Tracing is configured with this test's order before the recorder starts; the
                    // finally block stops it.
                    SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                    await m_telnetTraceRecorder.Start();

                    foreach (var entity in m_ptzCaps)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        LogAppend($"Testing PTZ motor: {entity.Name}", 0);

                        // A bound of 0 means that step's relative move is zero, so its movement
                        // check is skipped below.
                        int minPan = 0;
                        int maxPan = 0;

                        entity.Params[ParameterType.PTZPanGotoMin].TryGetIntValue(out minPan);
                        entity.Params[ParameterType.PTZPanGotoMax].TryGetIntValue(out maxPan);

                        // Baseline position taken before the first move; each later reading is
                        // compared against it.
                        UnitDriverCommon.PtzNormalizedCoordinates initialPos = await GetPtzPosition(entity, cancellationToken);
                        UnitDriverCommon.PtzNormalizedCoordinates currentPos;
                        List<ResultStatus> results = new List<ResultStatus>();

                        results.Add(
                            await ExecuteGotoRelative(minPan, 0, entity));
                        // Blocks the thread for ExecutePTZTimeout unless cancellation fires first;
                        // the next line turns an early wake into an OperationCanceledException,
                        // which the catch below handles.
                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();
                        currentPos = await GetPtzPosition(entity, cancellationToken);
                        // Positions are compared only when both readings exist; a missing reading
                        // fails the test only for motors that report support for retrieving
                        // coordinates.
                        if (currentPos != null && initialPos != null)
                        {
                            if (minPan != 0)
                            {
                                IsPtzMovementDetected(currentPos, initialPos, 1, false);
                            }

                            // The baseline moves to this position, so the next step is measured
                            // from where this move ended rather than from the start.
                            initialPos = currentPos;
                        }
                        else if (IsPtzCommandSupported(entity, ParameterType.GetPtzCoordinates))
                        {
                            testResult.Status = ResultStatus.Failed;
                            LogFailure("Could not retrieve PTZ coordinates.", 1);
                        }

                        // results[0] is the status of the minimum-pan move, since it is always the
                        // first entry.
                        Log($"Testing minimum pan: {minPan}... {results[0]}", 1);
                        // In interrupt mode the statuses so far are folded in after every step,
                        // and a failure returns at once; the finally block still prints and stops
                        // the traces.
                        if (InterruptAtFirstError)
                        {
                            UpdateResultStatus(results, testResult);
                            if (testResult.Status == ResultStatus.Failed)
                            {
                                return testResult;
                            }
                        }

                        // Midpoint derived from both bounds by GetCorrectedPtzDegree, with 2 as
                        // its last argument.
                        int centerPan = GetCorrectedPtzDegree(minPan, maxPan, 2);

                        results.Add(
                            await ExecuteGotoRelative(centerPan, 0, entity));
                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();
                        currentPos = await GetPtzPosition(entity, cancellationToken);
                        if (currentPos != null && initialPos != null)
                        {
                            if (centerPan != 0)
                            {
                                IsPtzMovementDetected(currentPos, initialPos, 1, false);
                            }

                            initialPos = currentPos;
                        }
                        else if (IsPtzCommandSupported(entity, ParameterType.GetPtzCoordinates))
                        {
                            testResult.Status = ResultStatus.Failed;
                            LogFailure("Could not retrieve PTZ coordinates.", 1);
                        }

                        Log($"Testing middle pan: {centerPan}... {results[1]}", 0);
                        if (InterruptAtFirstError)
                        {
                            UpdateResultStatus(results, testResult);
                            if (testResult.Status == ResultStatus.Failed)
                            {
                                return testResult;
                            }
                        }

                        results.Add(
                            await ExecuteGotoRelative(maxPan, 0, entity));
                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();
                        currentPos = await GetPtzPosition(entity, cancellationToken);
                        // The baseline is not updated after this step because it is the motor's
                        // last move.
                        if (currentPos != null && initialPos != null)
                        {
                            if (maxPan != 0)
                            {
                                IsPtzMovementDetected(currentPos, initialPos, 1, false);
                            }
                        }
                        else if (IsPtzCommandSupported(entity, ParameterType.GetPtzCoordinates))
                        {
                            testResult.Status = ResultStatus.Failed;
                            LogFailure("Could not retrieve PTZ coordinates.", 1);
                        }

                        Log($"Testing maximum pan: {maxPan}... {results[2]}", 1);
                        // Folds all three move statuses into the result; MustBeInterrupted can end
                        // the run before the remaining motors are tested.
                        UpdateResultStatus(results, testResult);
                        if (MustBeInterrupted(testResult))
                        {
                            return testResult;
                        }
                    }

                    // The trace is read once, after all motors have run, so an error pattern
                    // logged by any motor fails the whole test.
                    string traceBuffer = await m_telnetTraceRecorder.GetTrace();
                    if (m_traceErrorMatch.Match(traceBuffer).Success)
                    {
                        testResult.Status = ResultStatus.Failed;
                    }
                }
                else
                {
                    LogNotSupported("PTZ capabilities list is null.", 0);
                    testResult.Status = ResultStatus.NotSupported;
                }
            }
            catch (Exception e)
            {
                // Any exception, including cancellation, is passed to GenericHandler, which
                // records it on testResult.
                TestCaseException.GenericHandler(this, e, testResult);
            }
            finally
            {
                // Runs on every exit, including the early returns inside the loop.
                await PrintTelnetTracesAsync(ResultStatus.Warning);

                // The recorder is stopped only if it exists.
                if (m_telnetTraceRecorder is not null)
                {
                    await m_telnetTraceRecorder.Stop();
                }
            }

            return testResult;
        }
    }
}
