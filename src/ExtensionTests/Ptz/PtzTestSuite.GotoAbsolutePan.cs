/*
 * Runs an optional PTZ certification test that moves each PTZ motor to an absolute pan at its
 * maximum, a computed middle value and its minimum. After each move the test waits, reads the
 * position back and compares it with the previous reading. The per-motor statuses are merged into
 * a single result. A telnet trace recorder runs across all motors, and its trace is matched
 * against an error pattern after the loop. The recorder is printed and stopped in the finally
 * block, whether the test passes, returns early or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

namespace ExtensionTests.Ptz
{
    public partial class PtzTestSuite : ExtensionTestSuite
    {
        [TestDescription(Name = nameof(GotoAbsolutePan), Description = "For each PTZ motor, goto absolute pan of the maximum, middle and minimum pan.",
                         RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.GotoAbsolutePan, ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> GotoAbsolutePan(CancellationToken cancellationToken)
        {
            // The result starts as Success, and later steps can only lower it to Failed or
            // NotSupported.
            var result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription())
            {
                Status = ResultStatus.Success
            };

            try
            {
                // A null or empty capability list skips all movement and reports NotSupported.
                if (m_ptzCaps != null && m_ptzCaps.Any())
                {
                    // Traces are set up with this test's order and started before any move, so the
                    // recorded trace covers every goto command.
                    SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                    await m_telnetTraceRecorder.Start();

                    foreach (var entity in m_ptzCaps)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // These zeros are always overwritten, because TryGetIntValue assigns its
                        // out parameter.
                        var maxPan = 0;
                        var minPan = 0;
                        // The position is read before any move so the first check has a baseline.
                        // It may be null, in which case the movement checks below are skipped.
                        var previousPtzCoordinates = await GetPtzPosition(entity, cancellationToken);//init prev pos to current position.
                        entity.Params[ParameterType.PTZPanGotoMax].TryGetIntValue(out maxPan);
                        entity.Params[ParameterType.PTZPanGotoMin].TryGetIntValue(out minPan);

                        LogAppend($"Testing PTZ motor: {entity.Name}", 0);
                        var ptzTestResult = new List<ResultStatus>();

                        //First execute for maxPan.
                        ptzTestResult.Add(await ExecuteGotoAbsolute(maxPan, 0, entity));

                        // This blocks the thread for ExecutePTZTimeout or until cancellation is
                        // signalled. The next line turns a signalled cancellation into an
                        // exception.
                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();

                        var ptzExecuteResult = await GetPtzPosition(entity, cancellationToken);
                        // The movement check needs both readings. If either is missing, the test
                        // fails only when the motor claims to support GetPtzCoordinates, so
                        // devices without coordinate readback are not failed here.
                        if (ptzExecuteResult != null && previousPtzCoordinates != null)
                        {
                            if (ptzTestResult[0] == ResultStatus.Success)
                            {
                                // The last argument is true when the old pan already sits within
                                // one unit of the target. For example, a previous LegacyPanValue
                                // of 100 with a target of 100 gives 0 < 1, which is true.
                                IsPtzMovementDetected(ptzExecuteResult, previousPtzCoordinates,
                                    1, //pan movement detected since first PTZ.
                                    Math.Abs(previousPtzCoordinates.LegacyPanValue - maxPan) < 1);

                                // The baseline advances only after a successful move with both
                                // readings. Otherwise the next check compares against the older
                                // position.
                                previousPtzCoordinates = ptzExecuteResult;
                            }
                        }
                        else if (IsPtzCommandSupported(entity, ParameterType.GetPtzCoordinates))
                        {
                                result.Status = ResultStatus.Failed;
                                LogFailure("Could not retrieve PTZ coordinates.", 1);
                        }
                        Log($"Testing minimum pan... {ptzTestResult[0]}", outputLevel: 1);


                        //This if statement will stop PTZ testing if it has detected a problem while trying to move to the first PTZ value.
                        if (InterruptAtFirstError)
                        {
                            //Update ResultStatus before breaking early, because if we break early the result is skiped and the log result is lost
                            UpdateResultStatus(ptzTestResult, result);

                            // Returning here still runs the finally block, so traces are printed
                            // and the recorder is stopped.
                            if (result.Status == ResultStatus.Failed)
                            {
                                return result;
                            }
                        }


                        //Second execute for the middle PTZ degree.
                        var middlePan = GetCorrectedPtzDegree(maxPan, minPan, 2); //Get a PTZ degree in between maxPan and minPan.
                        // Tilt is 0 in all three gotos, so only pan varies between them.
                        ptzTestResult.Add(await ExecuteGotoAbsolute(middlePan, 0, entity));

                        // This is the same wait and cancellation check as after the first move.
                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();

                        var ptzExecuteResult1 = await GetPtzPosition(entity, cancellationToken);
                        if (ptzExecuteResult1 != null && previousPtzCoordinates != null)
                        {
                            if (ptzTestResult[1] == ResultStatus.Success)
                            {
                                IsPtzMovementDetected(ptzExecuteResult1, previousPtzCoordinates,
                                    1, //pan movement detected since first PTZ.
                                    Math.Abs(previousPtzCoordinates.LegacyPanValue - middlePan) < 1);

                                previousPtzCoordinates = ptzExecuteResult1;
                            }
                        }
                        else if (IsPtzCommandSupported(entity, ParameterType.GetPtzCoordinates))
                        {
                                result.Status = ResultStatus.Failed;
                                LogFailure("Could not retrieve PTZ coordinates.", 1);
                        }
                        Log($"Testing middle pan... {ptzTestResult[1]}", outputLevel: 1);




                        if (InterruptAtFirstError)
                        {
                            //Update ResultStatus before breaking early, because if we break early the result is skiped and the log result is lost
                            UpdateResultStatus(ptzTestResult, result);
                            // At this point UpdateResultStatus has seen the first two statuses, so
                            // a failure at either target stops the test.
                            if (result.Status == ResultStatus.Failed)
                            {
                                return result;
                            }
                        }


                        //Third execute for minPan.
                        ptzTestResult.Add(await ExecuteGotoAbsolute(minPan, 0, entity));

                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();

                        var ptzExecuteResult2 = await GetPtzPosition(entity, cancellationToken);
                        // The baseline is not updated after this third move, because the next
                        // motor reads a fresh baseline at the top of the loop.
                        if (ptzExecuteResult2 != null && previousPtzCoordinates != null)
                        {
                            if (ptzTestResult[2] == ResultStatus.Success)
                            {
                                IsPtzMovementDetected(ptzExecuteResult2, previousPtzCoordinates,
                                    1, //pan movement detected since first PTZ.
                                    Math.Abs(previousPtzCoordinates.LegacyPanValue - minPan) < 1);
                            }
                        }
                        else if (IsPtzCommandSupported(entity, ParameterType.GetPtzCoordinates))
                        {
                                result.Status = ResultStatus.Failed;
                                LogFailure("Could not retrieve PTZ coordinates.", 1);
                        }
                        Log($"Testing maximum pan... {ptzTestResult[2]}", outputLevel: 1);


                        // All three statuses are merged here. With InterruptAtFirstError set, the
                        // earlier calls have already merged the first one and the first two.
                        UpdateResultStatus(ptzTestResult, result);
                    }
                    var trace = await m_telnetTraceRecorder.GetTrace();
                    // Any error-pattern match in the combined trace fails the whole test, even if
                    // every move passed.
                    if (m_traceErrorMatch.IsMatch(trace))
                    {
                        result.Status = ResultStatus.Failed;
                    }
                }
                else
                {
                    LogNotSupported("PTZ capabilities list is null.");
                    result.Status = ResultStatus.NotSupported;
                }
            }
            catch (Exception ex)
            {
                // A cancellation raised by ThrowIfCancellationRequested also lands here and is
                // handed to the generic handler together with the result.
                TestCaseException.GenericHandler(this, ex, result);
            }
            finally
            {
                await PrintTelnetTracesAsync();
                // Stop is called only when a recorder instance exists.
                if (m_telnetTraceRecorder != null)
                {
                    await m_telnetTraceRecorder.Stop();
                }
            }

            return result;

        }
    }
}
