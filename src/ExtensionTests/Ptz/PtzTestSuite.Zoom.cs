/*
 * For each PTZ motor, this zooms tele and then wide, reading the zoom position before and after
 * each move and comparing the readings. A motor that already sits near its maximum zoom ratio is
 * first zoomed out, so that the tele move has room to show a change. An unchanged position only
 * logs a warning. A failed zoom command ends the test at once with that status. The telnet traces
 * are recorded over all motors, and an [Error] line in them fails the test. The finally block
 * prints the traces and stops the recorder on every path, including an early return or an
 * exception.
 */
using System;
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
        /// Order selects this test's telnet trace settings, because SetTelnetTraces is called with
        /// GetTestDescription().Order.
        /// </summary>
        [TestDescription(Name = nameof(Zoom), Description = "For each PTZ motor, zoom in (tele) then out (wide) and compare the zoom before and after.",
                         RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.Zoom, ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> Zoom(CancellationToken cancellationToken)
        {
            // The status starts as Success, and each zoom step overwrites it. Any status other
            // than Success returns right away, so reaching the end means every command succeeded.
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription())
            {
                Status = ResultStatus.Success
            };

            try
            {
                // A null or empty PTZ capability list gives NotSupported, and no zoom command is
                // sent.
                if (m_ptzCaps != null && m_ptzCaps.Any())
                {
                    // The recorder is created and started once, before any motor moves, so one
                    // trace covers every motor.
                    SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                    await m_telnetTraceRecorder.Start();
                    foreach (var currentPtzMotor in m_ptzCaps)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        double currentPtzMotoCapability = 0.0;
                        LogAppend($"Testing PTZ motor: {currentPtzMotor.Name}");
                        // The maximum zoom ratio is used only to decide whether the lens is
                        // already close to its tele limit.
                        currentPtzMotor.Params[ParameterType.PtzMaximumZoomRatio].TryGetDoubleValue(out currentPtzMotoCapability);
                        // When the position cannot be read, the zoom commands are still sent, but
                        // every comparison below is skipped.
                        var ptzCoordinates = await GetPtzPosition(currentPtzMotor, cancellationToken);
                        if (ptzCoordinates != null)
                        {
                            LogAppend("Zoom: " + ptzCoordinates.LegacyZoomValue + "x", 1);

                            // Within 1x of the maximum, the motor zooms out first. For example,
                            // with a maximum of 20x, a reading of 19.5x gives 0.5 < 1 and the
                            // motor zooms wide, while a reading of 10x skips this step.
                            if (Math.Abs(currentPtzMotoCapability - ptzCoordinates.LegacyZoomValue) < 1)
                            {
                                LogAppend($"Capability of {currentPtzMotoCapability}x, zoom out", 1);
                                result.Status = await ExecuteZoom("wide", ZoomSpeed, currentPtzMotor, cancellationToken);
                                if (result.Status != ResultStatus.Success)
                                    return result;
                                // The position is read again so that the tele comparison starts
                                // from the zoomed-out position.
                                ptzCoordinates = await GetPtzPosition(currentPtzMotor, cancellationToken);
                                LogAppend("Zoom: " + ptzCoordinates.LegacyZoomValue + "x", 1);
                            }
                        }
                        result.Status = await ExecuteZoom("tele", ZoomSpeed, currentPtzMotor, cancellationToken);
                        if (result.Status != ResultStatus.Success)
                            return result;
                        if (ptzCoordinates != null)
                        {
                            var TeleZoomResult = await GetPtzPosition(currentPtzMotor, cancellationToken);
                            LogAppend("Zoom " + TeleZoomResult.LegacyZoomValue + "x", 1);
                            // A zoom that did not increase is only logged as a warning. The status
                            // stays Success.
                            if (TeleZoomResult.LegacyZoomValue <= ptzCoordinates.LegacyZoomValue)
                                LogAppend("WARNING: No change detected, please validate these values", 1);
                            LogAppend("Before: " + ptzCoordinates.LegacyZoomValue + ", After: " + TeleZoomResult.LegacyZoomValue, 1);
                            // The tele reading becomes the baseline for the wide move, which
                            // should lower the zoom.
                            ptzCoordinates = TeleZoomResult;
                        }
                        result.Status = await ExecuteZoom("wide", ZoomSpeed, currentPtzMotor, cancellationToken);
                        if (result.Status != ResultStatus.Success)
                            return result;
                        if (ptzCoordinates != null)
                        {
                            var WideZoomResult = await GetPtzPosition(currentPtzMotor, cancellationToken);
                            LogAppend("Zoom " + WideZoomResult.LegacyZoomValue + "x", 1);
                            if (WideZoomResult.LegacyZoomValue >= ptzCoordinates.LegacyZoomValue)
                                LogAppend("No change detected, please validate these values.", 1);
                            LogAppend("Before: " + ptzCoordinates.LegacyZoomValue + " , After: " + WideZoomResult.LegacyZoomValue, 1);
                        }
                    }
                    // This trace check runs only when every motor completed. One [Error] match is
                    // enough to turn the status to Failed.
                    string telnetTraces = await m_telnetTraceRecorder.GetTrace();
                    Match match = m_traceErrorMatch.Match(telnetTraces);
                    if (match.Success)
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
                // Any exception, cancellation included, is passed with the result to
                // TestCaseException.GenericHandler.
                TestCaseException.GenericHandler(this, ex, result);
            }
            finally
            {
                // The traces are labelled Warning whatever result.Status is. When no recorder
                // exists, the print does nothing.
                await PrintTelnetTracesAsync(ResultStatus.Warning);
                if (m_telnetTraceRecorder is not null)
                {
                    // The recorder is stopped only after its trace has been read for printing.
                    await m_telnetTraceRecorder.Stop();
                }
            }
            return result;
        }
    }
}
