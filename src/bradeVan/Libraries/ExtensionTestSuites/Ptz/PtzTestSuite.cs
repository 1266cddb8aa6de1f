using ExtensionTestSuites.Properties;
using Genetec.DeviceIntegration.Extensions.Ptz.PtzControl.Unit.Interop;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.ConstValues;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.ManagedOnlyUtils.Genetec.PlatformOperations.UnitTest;
using Genetec.UnitCertificationTool.ManagedOnlyUtils.Genetec.Unit.Helpers;
using Genetec.UnitCertificationTool.Utils;
using Genetec.VideoSurveillance.Common.Units.PtzControl;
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
    [TestSuiteDescription(Name = "Extension Ptz Tests Suite", Path = "Ptz", Order = 5)]
    public partial class PtzTestSuite : ExtensionTestSuite
    {
        private struct PresetResponse
        {
            public AbsTestResult Result;
            public List<ResultStatus> MoveCommandStatuses;
        };

        protected override async Task<AbsTestResult> Execute(CancellationToken cancellationToken)
        {
            TestResult testResult = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription())
            {
                Status = ResultStatus.PASSED
            };

            try
            {
                if (m_ptzCaps != null && m_ptzCaps.Any())
                {
                    SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                    await m_telnetTraceRecorder.Start();

                    foreach (EntityCaps cap in m_ptzCaps)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int minTilt = 0;
                        int maxTilt = 0;

                        PtzNormalizedCoordinates initialCoordinates = await GetPtzPosition(cap, cancellationToken);

                        cap.Params[ParameterType.Min_tilt].TryGetIntValue(out minTilt);
                        cap.Params[ParameterType.Max_tilt].TryGetIntValue(out maxTilt);

                        // Testing minimum tilt
                        LogAppend("Testing PTZ motor: " + cap.Name, Log.Level.INFO);

                        List<ResultStatus> results = new List<ResultStatus>();
                        results.Add(await ExecuteGotoAbsolute(20, minTilt, cap));

                        List<ResultStatus> moveCommandResult = results;

                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();

                        PtzNormalizedCoordinates newCoordinates = await GetPtzPosition(cap, cancellationToken);

                        if (newCoordinates != null && initialCoordinates != null)
                        {
                            if (moveCommandResult[0] == ResultStatus.PASSED)
                            {
                                IsPtzMovementDetected(newCoordinates, initialCoordinates, 1,
                                    Math.Abs(initialCoordinates.LegacyTiltValue - minTilt) < 1d);
                                initialCoordinates = newCoordinates;
                            }
                        }
                        else
                        {
                            if (IsPtzCommandSupported(cap, ParameterType.Max_range_tilt))
                            {
                                testResult.Status = ResultStatus.FAILED;
                                LogFailure("Could not retrieve PTZ coordinates.");
                            }
                        }

                        Log($"Testing minimum tilt {minTilt}... {moveCommandResult[0]}");

                        if (InterruptAtFirstError)
                        {
                            UpdateResultStatus(moveCommandResult, testResult);
                            if (testResult.Status == ResultStatus.FAILED)
                                return testResult;
                        }

                        int middleTilt = GetCorrectedPtzDegree(minTilt, maxTilt, 2);

                        moveCommandResult = results;
                        results.Add(await ExecuteGotoAbsolute(20, middleTilt, cap));

                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();

                        newCoordinates = await GetPtzPosition(cap, cancellationToken);

                        if (newCoordinates != null && initialCoordinates != null)
                        {
                            if (moveCommandResult[1] == ResultStatus.PASSED)
                            {
                                IsPtzMovementDetected(newCoordinates, initialCoordinates, 1,
                                    Math.Abs(initialCoordinates.LegacyTiltValue - middleTilt) < 1d);
                                initialCoordinates = newCoordinates;
                            }
                        }
                        else
                        {
                            if (IsPtzCommandSupported(cap, ParameterType.Max_range_tilt))
                            {
                                testResult.Status = ResultStatus.FAILED;
                                LogFailure("Could not retrieve PTZ coordinates.");
                            }
                        }

                        Log($"Testing middle Tilt {middleTilt}... {moveCommandResult[1]}");

                        if (InterruptAtFirstError)
                        {
                            UpdateResultStatus(moveCommandResult, testResult);
                            if (testResult.Status == ResultStatus.FAILED)
                                return testResult;
                        }

                        // Testing maximum tilt
                        moveCommandResult = results;
                        results.Add(await ExecuteGotoAbsolute(20, maxTilt, cap));

                        cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
                        cancellationToken.ThrowIfCancellationRequested();

                        newCoordinates = await GetPtzPosition(cap, cancellationToken);

                        if (newCoordinates != null && initialCoordinates != null)
                        {
                            if (moveCommandResult[2] == ResultStatus.PASSED)
                            {
                                IsPtzMovementDetected(newCoordinates, initialCoordinates, 1,
                                    Math.Abs(initialCoordinates.LegacyTiltValue - maxTilt) < 1d);
                            }
                        }
                        else
                        {
                            if (IsPtzCommandSupported(cap, ParameterType.Max_range_tilt))
                            {
                                testResult.Status = ResultStatus.FAILED;
                                LogFailure("Could not retrieve PTZ coordinates.");
                            }
                        }

                        Log($"Testing maximum tilt {maxTilt}... {moveCommandResult[2]}");

                        UpdateResultStatus(moveCommandResult, testResult);
                    }

                    // check trace for error
                    string traces = await m_telnetTraceRecorder.GetTrace();
                    if (m_traceErrorMatch.Match(traces).Success)
                    {
                        testResult.Status = ResultStatus.FAILED;
                    }
                }
                else
                {
                    LogNotSupported("PTZ capabilities list is null.");
                    testResult.Status = ResultStatus.NOT_SUPPORTED;
                }
            }
            catch (Exception ex)
            {
                TestCaseException.GenericHandler(this, ex, testResult);
            }
            finally
            {
                await PrintTelnetTracesAsync(ResultStatus.NOT_SET);
                if (m_telnetTraceRecorder != null) await m_telnetTraceRecorder.Stop();
            }

            return testResult;
        }
    }
}
