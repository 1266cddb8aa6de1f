/*
 * Runs the optional PTZ preset test against every PTZ capability entity in m_ptzCaps and reports a
 * single pass, fail or not-supported result. For each motor that supports pan, tilt or hardware
 * zoom, Preset stores two presets, the start id and the last id in the advertised range, through
 * SetPreset, then recalls each through GotoPreset and logs any position that drifts past
 * PTZModificationTreshold. Both helpers first move the motor in opposite directions, so a recall
 * starts away from the stored position. A telnet trace recorder runs for the whole test, and an
 * error match in its trace fails a motor. It is printed and stopped in a finally block on every
 * exit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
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
        /// The integer values serve as test order numbers, passed to TestDescription and
        /// SetTelnetTraces; with Undefined at 0, Preset comes out as 14.
        /// </summary>
        protected enum TestOrder
        {
            /// <summary>Undefined test.</summary>
            Undefined = 0,
            /// <summary>Tilt up subtest order number.</summary>
            TiltUp,
            /// <summary>Tilt down subtest order number.</summary>
            TiltDown,
            /// <summary>Pan right subtest order number.</summary>
            PanRight,
            /// <summary>Pan left subtest order number.</summary>
            PanLeft,
            /// <summary>Pan tilt subtest order number.</summary>
            PanTilt,
            /// <summary>Zoom subtest order number.</summary>
            Zoom,
            /// <summary>Goto relative pan subtest order number.</summary>
            GotoRelativePan,
            /// <summary>Goto relative tilt subtest order number.</summary>
            GotoRelativeTilt,
            /// <summary>Goto relative zoom subtest order number.</summary>
            GotoRelativeZoom,
            /// <summary>Goto absolute pan subtest order number.</summary>
            GotoAbsolutePan,
            /// <summary>Goto absolute tilt subtest order number.</summary>
            GotoAbsoluteTilt,
            /// <summary>Goto absolute zoom subtest order number.</summary>
            GotoAbsoluteZoom,
            /// <summary>Goto home subtest order number.</summary>
            GoToHomePosition,
            /// <summary>Preset subtest order number.</summary>
            Preset,
            FocusFar,
            FocusNear,
            /// <summary>
            /// An exclusive upper bound when iterating the real entries, so it is never a test
            /// itself.
            /// </summary>
            Last //For ranges/iterations only
        }

        protected enum PtzInfoDisplay
        {
            pan = 0,
            tilt = 1,
            zoom = 2,
            pantilt = 3,
            all = 4
        }

        /// <summary>
        /// The values are the signs +1 and -1 of a tilt move.
        /// </summary>
        protected enum TiltDirection
        {
            TiltDown = -1,
            TiltUp = 1
        }

        /// <summary>
        /// The values are the signs +1 and -1 of a pan move; right is positive.
        /// </summary>
        protected enum PanDirection
        {
            PanRight = 1,
            PanLeft = -1
        }

        /// <summary>
        /// Execute the PTZ test suite.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The specific pass / fail result for the test suite of the current unit.</returns>
        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1503:Braces must not be omitted", Justification = "False positive due to ValidateMembersNotNull used as a null validation.")]
        [TestDescription(Name = nameof(Preset), Description = "For each PTZ motor, set the first and last presets, move away, go to each preset and compare the positions.",
                         RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.Preset, ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> Preset(CancellationToken cancellationToken)
        {
            // Starts as Success and each step overwrites it, so the value returned is the status
            // of the last step that ran.
            var ptzTestRes = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription())
            {
                Status = ResultStatus.Success
            };

            try
            {
                try
                {
                    // A null list and an empty list both end up NotSupported, and only the log
                    // message tells them apart.
                    if (m_ptzCaps != null && m_ptzCaps.Any())
                    {
                        // Traces are configured with this test's order number and started before
                        // any motor is driven, so each command below is captured.
                        SetTelnetTraces(GetTestDescription().Order, cancellationToken);
                        await m_telnetTraceRecorder.Start();

                        var supportedMotor = false;
                        foreach (var ptzCap in m_ptzCaps)
                        {
                            // Cancellation is checked once per motor here; within a motor it rests
                            // on the token passed to each helper.
                            cancellationToken.ThrowIfCancellationRequested();

                            LogAppend($"Testing PTZ motor: {ptzCap.Name}");

                            var isPTZSupported = false;
                            // A motor is skipped only when neither the PanSpeed nor the TiltSpeed
                            // flag parses as true and hardware zoom is unsupported.
                            if (!(ptzCap.Params[ParameterType.PanSpeed].TryGetBoolValue(out isPTZSupported) && isPTZSupported) && !(ptzCap.Params[ParameterType.TiltSpeed].TryGetBoolValue(out isPTZSupported) && isPTZSupported)
                                && !IsPtzCommandSupported(ptzCap, ParameterType.PtzHardwareZoomSupport))
                            {
                                LogNotSupported($"PTZ motor {ptzCap.Name} does not support Pan, Tilt or Zoom, cannot test presets.");
                                continue;
                            }

                            supportedMotor = true;
                            var startPreset = 0;
                            var presetCount = 0;
                            // The preset range comes from the capabilities; with startPreset 1 and
                            // presetCount 8 the test uses ids 1 and 8.
                            ptzCap.Params[ParameterType.StartPreset].TryGetIntValue(out startPreset);
                            ptzCap.Params[ParameterType.PresetCount].TryGetIntValue(out presetCount);

                            var setPresetResponse = await SetPreset(startPreset, ptzCap, cancellationToken);
                            ptzTestRes.Status = setPresetResponse.Status;
                            // These are the coordinates read just before the store command, so
                            // they describe the stored position.
                            var initialCoordinates = setPresetResponse.PtzNormalizedCoordinates;

                            if (ptzTestRes.Status != ResultStatus.Success)
                            {
                                // An early return still runs the finally block, which prints and
                                // stops the traces.
                                return ptzTestRes;
                            }

                            //Go to preset (shouldn't have changed position)
                            var gotoPresetSameIdResponse = await GotoPreset(startPreset, ptzCap, cancellationToken);
                            ptzTestRes.Status = gotoPresetSameIdResponse.Status;

                            var currentCoordinates = gotoPresetSameIdResponse.PtzNormalizedCoordinates;
                            // When either position could not be read, no comparison is made and
                            // only the command status counts.
                            if (initialCoordinates != null && currentCoordinates != null)
                            {
                                // Each axis is compared on its own; pan 0.50 stored and 0.53
                                // recalled differ by 0.03 and is logged only if that exceeds the
                                // threshold. A mismatch is logged and does not change the status.
                                if (Math.Abs(initialCoordinates.LegacyPanValue - currentCoordinates.LegacyPanValue) > PTZModificationTreshold ||
                                    Math.Abs(initialCoordinates.LegacyTiltValue - currentCoordinates.LegacyTiltValue) > PTZModificationTreshold ||
                                    Math.Abs(initialCoordinates.LegacyZoomValue - currentCoordinates.LegacyZoomValue) > PTZModificationTreshold)
                                {
                                    Log("The current position is not the same than preset #" + startPreset);
                                }
                            }

                            Log("Preset #" + startPreset + "... " + ptzTestRes.Status);
                            // Only Failed stops here; any other status from the recall lets the
                            // test go on to the last preset.
                            if (ptzTestRes.Status == ResultStatus.Failed)
                            {
                                return ptzTestRes;
                            }

                            //Last preset
                            setPresetResponse = await SetPreset(presetCount - 1 + startPreset, ptzCap, cancellationToken);
                            ptzTestRes.Status = setPresetResponse.Status;
                            initialCoordinates = setPresetResponse.PtzNormalizedCoordinates;

                            // Storing must fully succeed; any status other than Success ends the
                            // test.
                            if (ptzTestRes.Status != ResultStatus.Success)
                            {
                                return ptzTestRes;
                            }

                            var gotoPresetOtherIdResponse = await GotoPreset(presetCount - 1 + startPreset, ptzCap, cancellationToken);
                            ptzTestRes.Status = gotoPresetOtherIdResponse.Status;
                            currentCoordinates = gotoPresetOtherIdResponse.PtzNormalizedCoordinates;
                            if (initialCoordinates != null && currentCoordinates != null)
                            {
                                if (Math.Abs(initialCoordinates.LegacyPanValue - currentCoordinates.LegacyPanValue) > PTZModificationTreshold ||
                                    Math.Abs(initialCoordinates.LegacyTiltValue - currentCoordinates.LegacyTiltValue) > PTZModificationTreshold ||
                                    Math.Abs(initialCoordinates.LegacyZoomValue - currentCoordinates.LegacyZoomValue) > PTZModificationTreshold)
                                {
                                    Log("The current position is not the same than preset #" + (presetCount - 1 + startPreset));
                                }
                            }

                            Log("Preset #" + (presetCount - 1 + startPreset) + "... " + ptzTestRes.Status);

                            // The trace is checked after both presets of this motor; a match with
                            // m_traceErrorMatch fails the test even if every command returned
                            // Success.
                            var traceData = await m_telnetTraceRecorder.GetTrace();
                            if (m_traceErrorMatch.Match(traceData).Success)
                            {
                                ptzTestRes.Status = ResultStatus.Failed;
                            }

                            if (ptzTestRes.Status == ResultStatus.Failed)
                            {
                                return ptzTestRes;
                            }
                        }

                        // Stays false only when every motor was skipped by the support check
                        // above.
                        if (!supportedMotor)
                        {
                            ptzTestRes.Status = ResultStatus.NotSupported;
                        }
                    }
                    else
                    {
                        if (m_ptzCaps != null)
                        {
                            LogNotSupported("PTZ capabilities list is empty.");
                            ptzTestRes.Status = ResultStatus.NotSupported;
                        }
                        else
                        {
                            LogNotSupported("PTZ capabilities list is null.");
                            ptzTestRes.Status = ResultStatus.NotSupported;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from any step, including OperationCanceledException from the
                    // token, go to the shared handler together with the result object.
                    TestCaseException.GenericHandler(this, e, ptzTestRes);
                }
            }
            finally
            {
                // Runs on every path out of the try, including early returns and caught
                // exceptions.
                await PrintTelnetTracesAsync(ResultStatus.Warning);
                // The null check keeps Stop from being called when no recorder exists.
                if (m_telnetTraceRecorder != null)
                {
                    await m_telnetTraceRecorder.Stop();
                }
            }

            return ptzTestRes;
        }

        /// <summary>
        /// Move the PTZ away from its current position then retrieve and store the position in the camera internal memory at the id specified.
        /// </summary>
        /// <param name="ptzCaps">PTZ motor caps used for the test.</param>
        /// <param name="id">Unique ID that will be assigned to the preset.</param>
        /// <param name="token">token to cancel async task.</param>
        /// <returns><see cref="ResultStatus.Success"/> if the position is successfully gotten and stored.</returns>
        private async Task<PresetResponse> SetPreset(int id, EntityCaps ptzCaps, CancellationToken token)
        {
            // Stays null on the early-failure returns, which the caller's null check turns into a
            // skipped comparison.
            PtzNormalizedCoordinates coordinates = null;

            bool isPTZSupported;
            // Only the PanSpeed flag picks the branch, so any motor without it moves through the
            // zoom branch.
            if (ptzCaps.Params[ParameterType.PanSpeed].TryGetBoolValue(out isPTZSupported) && isPTZSupported)
            {
                // Negative speeds move one way before storing, and GotoPreset moves the opposite
                // way before recalling. That way a recall has to actually move the motor.
                var goHomeResult = await ExecutePanTilt(-PanSpeed, -TiltSpeed, ptzCaps, ExecutePTZTimeout, token);
                if (goHomeResult != ResultStatus.Success)
                {
                    return new PresetResponse(goHomeResult, coordinates);
                }
            }
            else
            {
                //Only supports Zoom
                var goHomeResult = await ExecuteZoom("tele", ZoomSpeed, ptzCaps, token);
                if (goHomeResult != ResultStatus.Success)
                {
                    return new PresetResponse(goHomeResult, coordinates);
                }
            }

            var cmd = new Command
            {
                CommandType = CommandType.PresetStore
            };
            cmd.EntityGuid = ptzCaps.Guid;
            cmd.Params.Add(new ParamValuePairResponse(ParameterType.PresetId, id.ToString(CultureInfo.InvariantCulture)));
            // The position is read before the store command is sent, so it is the position the
            // preset should capture.
            coordinates = await GetPtzPosition(ptzCaps, token);
            // The result is the store command's status; the coordinates are returned with it
            // whether or not the store succeeded.
            var storePresetResult = await DoPtzCommand(ParameterType.ActionStorePresetPosition, ptzCaps, cmd);

            return new PresetResponse(storePresetResult, coordinates);
        }

        /// <summary>
        /// Move the PTZ away from its current position, go to the preset stored at the id specified then retrieve the position.
        /// </summary>
        /// <param name="ptzCaps">PTZ motor caps used for the test.</param>
        /// <param name="id">ID of the preset to go to.</param>
        /// <param name="token">token to cancel async task.</param>
        /// <returns><see cref="ResultStatus.Success"/> if the go to preset command succeeds.</returns>
        private async Task<PresetResponse> GotoPreset(int id, EntityCaps ptzCaps, CancellationToken token)
        {
            PtzNormalizedCoordinates coordinates = null;

            bool isPTZSupported;
            if (ptzCaps.Params[ParameterType.PanSpeed].TryGetBoolValue(out isPTZSupported) && isPTZSupported)
            {
                // Positive speeds move away from where SetPreset left the motor, so reaching the
                // preset needs a real move.
                var goHomeResult = await ExecutePanTilt(PanSpeed, TiltSpeed, ptzCaps, ExecutePTZTimeout, token);
                if (goHomeResult != ResultStatus.Success)
                {
                    return new PresetResponse(goHomeResult, coordinates);
                }
            }
            else
            {
                //Only supports Zoom
                var goHomeResult = await ExecuteZoom("wide", ZoomSpeed, ptzCaps, token);
                if (goHomeResult != ResultStatus.Success)
                {
                    return new PresetResponse(goHomeResult, coordinates);
                }
            }

            // Carries the same PresetId format as the store command, formatted with the invariant
            // culture so the id is plain digits.
            var cmd = new Command { CommandType = CommandType.PresetGoto };
            cmd.EntityGuid = ptzCaps.Guid;
            cmd.Params.Add(new ParamValuePairResponse(ParameterType.PresetId, id.ToString(CultureInfo.InvariantCulture)));
            var gotoPresetResult = await DoPtzCommand(ParameterType.ActionGoPresetPosition, ptzCaps, cmd);
            // Gives the motor up to ExecutePTZTimeout to reach the preset. The wait returns early
            // without throwing if the token is cancelled, and it blocks the calling thread.
            token.WaitHandle.WaitOne(ExecutePTZTimeout);
            // Read after the wait, so it reflects where the motor settled rather than where it was
            // when the command returned.
            coordinates = await GetPtzPosition(ptzCaps, token);

            return new PresetResponse(gotoPresetResult, coordinates);
        }
    }
}
