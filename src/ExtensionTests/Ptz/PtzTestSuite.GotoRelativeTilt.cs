/*
 * Runs an optional PTZ certification test that sends three relative tilt moves to each PTZ motor:
 * its minimum, a middle value and its maximum. After each move it waits, reads back the normalized
 * position and compares it with the previous reading. A telnet trace recorder runs for the whole
 * test, and the recorded traces are scanned for errors at the end. Move results collect into one
 * list that is folded into the test status, either after every move or only after the last one,
 * depending on InterruptAtFirstError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using UnitDriverCommon;

namespace ExtensionTests.Ptz
{
    public partial class PtzTestSuite : ExtensionTestSuite
    {
        /// <summary>
        /// Run Ptz tests.
        /// </summary>
        [TestDescription(Name = nameof(GotoRelativeTilt), Description = "For each PTZ motor, goto relative tilt of the minimum, middle and maximum tilt.",
                         RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.GotoRelativeTilt, ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> GotoRelativeTilt(CancellationToken cancellationToken)
        {
            // The status starts as Success; later steps can only lower it to Failed or
            // NotSupported.
            TestResult testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription())
            {
                Status = ResultStatus.Success
            };

            // The outer finally prints and stops the trace recorder on every exit, including the
            // early returns inside the loop.
            try
            {
                try
                {
                    // A null or empty capability list skips all motion and marks the test
                    // NotSupported instead of failed.
                    if ((m_ptzCaps != null) && (m_ptzCaps.Any()))
                    {
                        SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                        // Recording starts before any motor moves so that the trace covers every
                        // command sent below.
                        await m_telnetTraceRecorder.Start();

                        foreach (EntityCaps ptzEntity in m_ptzCaps)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            LogAppend($"Testing PTZ motor: {ptzEntity.Name}");

                            int ptzMinTilt = 0;
                            int ptzMaxTilt = 0;
                            // The out parameters overwrite the zero initial values, so the result
                            // of TryGetIntValue is not what keeps these at zero.
                            ptzEntity.Params[ParameterType.MinTilt].TryGetIntValue(out ptzMinTilt);
                            ptzEntity.Params[ParameterType.MaxTilt].TryGetIntValue(out ptzMaxTilt);

                            // This baseline reading is taken before the first move so the
                            // minimum-tilt move has something to compare against.
                            PtzNormalizedCoordinates ptzPosition = await GetPtzPosition(ptzEntity, cancellationToken);

                            // Results are appended in move order, so index 0 is the minimum, 1 the
                            // middle and 2 the maximum, matching the Log lines below.
                            List<ResultStatus> moveResults = new List<ResultStatus>();
                            // The first argument is held at zero in all three calls, so only the
                            // tilt value varies between moves.
                            moveResults.Add(await ExecuteGotoRelative(0, ptzMinTilt, ptzEntity));
                            // This blocks the thread for ExecutePTZTimeout unless cancellation is
                            // signalled first; the next line then turns a cancellation into an
                            // exception.
                            cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                            cancellationToken.ThrowIfCancellationRequested();

                            PtzNormalizedCoordinates newPtzPosition = await GetPtzPosition(ptzEntity, cancellationToken);
                            if ((newPtzPosition != null) && (ptzPosition != null))
                            {
                                // A relative move of zero is not expected to change the position,
                                // so the movement check runs only for a nonzero tilt.
                                if (ptzMinTilt != 0)
                                {
                                    IsPtzMovementDetected(newPtzPosition, ptzPosition, 1, false);
                                }
                                // The reference position advances so the next move is compared
                                // with where this move ended, not with the starting point.
                                ptzPosition = newPtzPosition;
                            }
                            else if (IsPtzCommandSupported(ptzEntity, ParameterType.GetPtzCoordinates))
                            {
                                testResult.Status = ResultStatus.Failed;
                                LogFailure("Could not retrieve PTZ coordinates.", 1);
                            }

                            Log($"Testing minimum tilt: {ptzMinTilt}... {moveResults[0]}", 1);
                            if (InterruptAtFirstError)
                            {
                                // UpdateResultStatus receives the whole list each time, so earlier
                                // results are evaluated again alongside the new one.
                                UpdateResultStatus(moveResults, testResult);
                                if (testResult.Status == ResultStatus.Failed)
                                {
                                    return testResult;
                                }
                            }

                            // The middle tilt is computed from the motor's own minimum and
                            // maximum, with 2 as the third argument.
                            int ptzMiddleTilt = GetCorrectedPtzDegree(ptzMinTilt, ptzMaxTilt, 2);

                            moveResults.Add(await ExecuteGotoRelative(0, ptzMiddleTilt, ptzEntity));
                            cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                            cancellationToken.ThrowIfCancellationRequested();

                            newPtzPosition = await GetPtzPosition(ptzEntity, cancellationToken);
                            if ((newPtzPosition != null) && (ptzPosition != null))
                            {
                                if (ptzMiddleTilt != 0)
                                {
                                    IsPtzMovementDetected(newPtzPosition, ptzPosition, 1, false);
                                }
                                ptzPosition = newPtzPosition;
                            }
                            else if (IsPtzCommandSupported(ptzEntity, ParameterType.GetPtzCoordinates))
                            {
                                testResult.Status = ResultStatus.Failed;
                                LogFailure("Could not retrieve PTZ coordinates.", 1);
                            }

                            Log($"Testing middle tilt: {ptzMiddleTilt}... {moveResults[1]}", 1);
                            if (InterruptAtFirstError)
                            {
                                UpdateResultStatus(moveResults, testResult);
                                if (testResult.Status == ResultStatus.Failed)
                                {
                                    return testResult;
                                }
                            }

                            moveResults.Add(await ExecuteGotoRelative(0, ptzMaxTilt, ptzEntity));
                            cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                            cancellationToken.ThrowIfCancellationRequested();

                            newPtzPosition = await GetPtzPosition(ptzEntity, cancellationToken);
                            if ((newPtzPosition != null) && (ptzPosition != null))
                            {
                                // The position is not stored after this move because no later
                                // comparison uses it.
                                if (ptzMaxTilt != 0)
                                {
                                    IsPtzMovementDetected(newPtzPosition, ptzPosition, 1, false);
                                }
                            }
                            else if (IsPtzCommandSupported(ptzEntity, ParameterType.GetPtzCoordinates))
                            {
                                testResult.Status = ResultStatus.Failed;
                                LogFailure("Could not retrieve PTZ coordinates.", 1);
                            }

                            Log($"Testing maximum tilt: {ptzMaxTilt}... {moveResults[2]}", 1);
                            // This update runs whether or not InterruptAtFirstError is set, so the
                            // maximum-tilt result and any earlier ones always reach the status.
                            UpdateResultStatus(moveResults, testResult);
                            if (MustBeInterrupted(testResult))
                            {
                                return testResult;
                            }
                        }

                        // The trace is checked only after every motor has finished, which means an
                        // early return skips this error scan.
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
                catch (Exception e)
                {
                    // Exceptions, including the OperationCanceledException thrown after a
                    // cancelled wait, end up here and are recorded on testResult.
                    TestCaseException.GenericHandler(this, e, testResult);
                }
            }
            finally
            {
                await PrintTelnetTracesAsync(ResultStatus.Warning);
                // The recorder is null-checked here but not before Start.
                if (m_telnetTraceRecorder != null)
                {
                    await m_telnetTraceRecorder.Stop();
                }
            }
            return testResult;
        }
    }
}
