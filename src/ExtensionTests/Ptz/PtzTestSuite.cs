/*
 * Sends PTZ commands for the extension under test and reads back camera positions, as shared
 * helpers for the PTZ certification tests. Every command goes through DoPtzCommand, which checks
 * the entity's boolean capability flag before it forwards the command through m_extensionWrapper.
 * Pan/tilt and zoom moves send a start command, block for a set time and then send a stop command.
 * SetupAsync fills m_ptzCaps, which the tests pass in as the EntityCaps argument, and it aborts
 * the suite as NotSupported when the unit has no PTZ sub-entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

using UnitDriverCommon;

namespace ExtensionTests.Ptz
{
    [TestSuiteDescription(Name = "Extension Ptz Tests Suite", Path = "Ptz", Order = 5)]
    public partial class PtzTestSuite : ExtensionTestSuite
    {
        /// <summary>
        /// Pairs the outcome of a preset operation with the coordinates that were read for it.
        /// </summary>
        public struct PresetResponse
        {
            public PresetResponse(ResultStatus status, PtzNormalizedCoordinates ptzNormalizedCoordinates)
            {
                Status = status;
                PtzNormalizedCoordinates = ptzNormalizedCoordinates;
            }

            public ResultStatus Status { get; private set; }
            public PtzNormalizedCoordinates PtzNormalizedCoordinates { get; private set; }
        }

        /// <summary>
        /// Largest change in legacy pan, tilt or zoom that still counts as no movement; a
        /// difference of exactly 1.0 is not movement.
        /// </summary>
        private const double PTZModificationTreshold = 1.0;
        private const int PanSpeed = 50;
        private const int TiltSpeed = 50;
        private const int ZoomSpeed = 5;

        private List<EntityCaps> m_ptzCaps;

        public PtzTestSuite(TestEngine engine) : base(engine)
        {
        }

        /// <summary>
        /// Read from the engine config on every access. It sets how long a zoom runs before it is
        /// stopped.
        /// </summary>
        private int ExecutePTZTimeout => m_engine.Config.GetInt("Ptz.ExecutePTZTimeout");

        private async Task<ResultStatus> ExecuteGotoRelative(int x, int y, EntityCaps ptzCaps)
            => await DoPtzCommand(ParameterType.PtzHardwareGotoRelativePositionSupport, ptzCaps, new Command { CommandType = CommandType.GotoRelative, EntityGuid = ptzCaps.Guid, Params = { new ParamValuePairResponse(ParameterType.GotoX, Convert.ToString(x)), new ParamValuePairResponse(ParameterType.GotoY, Convert.ToString(y)), } });
        private async Task<ResultStatus> ExecuteGotoAbsolute(int x, int y, EntityCaps ptzCaps)
            => await DoPtzCommand(ParameterType.PtzHardwareGotoAbsolutePositionSupport, ptzCaps, new Command { CommandType = CommandType.GotoAbsolute, EntityGuid = ptzCaps.Guid, Params = { new ParamValuePairResponse(ParameterType.GotoX, Convert.ToString(x)), new ParamValuePairResponse(ParameterType.GotoY, Convert.ToString(y)), } });
        /// <summary>
        /// The thread is blocked for msTime between start and stop. If the token is cancelled,
        /// WaitOne returns early and the next line throws OperationCanceledException instead of
        /// sending the stop.
        /// </summary>
        private async Task<ResultStatus> ExecutePanTilt(int panSpeed, int tiltSpeed, EntityCaps ptzCaps, int msTime, CancellationToken cancellationToken)
        {
            var status = await DoPtzCommand(ParameterType.PtzHardwareMoveSupport, ptzCaps, new Command { CommandType = CommandType.PanTiltStart, EntityGuid = ptzCaps.Guid, Params = { new ParamValuePairResponse(ParameterType.PtzPanning, Convert.ToString(panSpeed)), new ParamValuePairResponse(ParameterType.PtzTilting, Convert.ToString(tiltSpeed)) } });
            if (status != ResultStatus.Success)
                return status;

            cancellationToken.WaitHandle.WaitOne(msTime);
            cancellationToken.ThrowIfCancellationRequested();

            // The stop is checked against PtzHardwareStopSupport on its own, so a started move can
            // still return NotSupported here.
            status = await DoPtzCommand(ParameterType.PtzHardwareStopSupport, ptzCaps, new Command { CommandType = CommandType.PanTiltStop, EntityGuid = ptzCaps.Guid });

            return status;
        }
        private async Task<ResultStatus> ExecuteZoom(string direction, int zoomSpeed, EntityCaps ptzCaps, CancellationToken cancellationToken)
        {
            // Only the exact string "tele" gives a positive speed; any other direction is negated,
            // e.g. zoomSpeed 5 with "wide" sends -5.
            var speed = direction == "tele" ? zoomSpeed : -zoomSpeed;
            var status = await DoPtzCommand(ParameterType.PtzHardwareZoomSupport, ptzCaps, new Command { CommandType = CommandType.ZoomStart, EntityGuid = ptzCaps.Guid, Params = { new ParamValuePairResponse(ParameterType.PtzZooming, Convert.ToString(speed)) } });
            if (status != ResultStatus.Success)
                return status;

            cancellationToken.WaitHandle.WaitOne(ExecutePTZTimeout);
            cancellationToken.ThrowIfCancellationRequested();

            return await DoPtzCommand(ParameterType.PtzHardwareStopSupport, ptzCaps, new Command { CommandType = CommandType.ZoomStop, EntityGuid = ptzCaps.Guid });
        }
        /// <summary>
        /// Returns NotSupported without sending anything when the caps are null or the flag is not
        /// true. Otherwise it returns Success once the send completes; it never returns Failed, and
        /// exceptions from the wrapper propagate.
        /// </summary>
        private async Task<ResultStatus> DoPtzCommand(ParameterType supportedParameter, EntityCaps ptzCaps, Command cmd)
        {
            if (ptzCaps == null)
            {
                LogNotSupported("Ptz capabilities list is null.");
                return ResultStatus.NotSupported;
            }

            if (!IsPtzCommandSupported(ptzCaps, supportedParameter))
            {
                LogNotSupported("Command is not supported.");
                return ResultStatus.NotSupported;
            }

            await m_extensionWrapper.ConvertAndSendCommandAsync(cmd);
            return ResultStatus.Success;
        }

        /// <summary>
        /// Returns null when coordinate reads are not supported or when the wrapper gives back no
        /// string, so callers must check for null before comparing positions.
        /// </summary>
        private async Task<PtzNormalizedCoordinates> GetPtzPosition(EntityCaps ptzCaps, CancellationToken token)
        {
            if (!IsPtzCommandSupported(ptzCaps, ParameterType.GetPtzCoordinates))
                return null;

            var ptzPositionString = await m_extensionWrapper.RequestPtzCoordinatesAsync(ptzCaps.Guid, token);
            if (ptzPositionString == null)
                return null;

            return PtzNormalizedCoordinates.Deserialize(ptzPositionString);
        }

        /// <summary>
        /// True only when the parameter exists, parses as a bool and is true. A null ptzCaps gives
        /// null from the ?. chain, which is not equal to true.
        /// </summary>
        protected bool IsPtzCommandSupported(EntityCaps ptzCaps, ParameterType parameterType)
        {
            var capability = false;
            return ptzCaps?.Params.Contains(parameterType) == true
                && ptzCaps.Params[parameterType].TryGetBoolValue(out capability)
                && capability;
        }

        /// <summary>
        /// Integer division, so the offset is truncated and then signed toward rangeMax. Range 0 to
        /// 359 with divisor 2 gives 179; range 100 to 0 with divisor 4 gives 100 - 25 = 75.
        /// </summary>
        private int GetCorrectedPtzDegree(int rangeMin, int rangeMax, int divisor)
        {
            var rangeMiddle = Math.Abs(rangeMax - rangeMin) / divisor * (rangeMax > rangeMin ? 1 : -1);
            return rangeMin + rangeMiddle;
        }

        /// <summary>
        /// Logs before and after values on every call. The warning appears only when no axis moved
        /// past the threshold and movement was expected.
        /// </summary>
        private bool IsPtzMovementDetected(PtzNormalizedCoordinates current, PtzNormalizedCoordinates previous, int outputLevel, bool noMovementExpected)
        {
            var movementDetected = Math.Abs(current.LegacyPanValue - previous.LegacyPanValue) > PTZModificationTreshold
                || Math.Abs(current.LegacyTiltValue - previous.LegacyTiltValue) > PTZModificationTreshold
                || Math.Abs(current.LegacyZoomValue - previous.LegacyZoomValue) > PTZModificationTreshold;
            Log($"Before: pan {previous.LegacyPanValue:0.#}, tilt {previous.LegacyTiltValue:0.#}, zoom {previous.LegacyZoomValue:0.#}x; After: pan {current.LegacyPanValue:0.#}, tilt {current.LegacyTiltValue:0.#}, zoom {current.LegacyZoomValue:0.#}x", outputLevel);
            if (!movementDetected && !noMovementExpected)
                Log("WARNING: No PTZ movement detected, please validate these values.", outputLevel);
            return movementDetected;
        }

        /// <summary>
        /// Precedence: any Failed wins, then all NotSupported, then a mix of Success and
        /// NotSupported gives Warning. In any other case, such as all Success, result.Status is
        /// left as it was. An empty list matches All and becomes NotSupported.
        /// </summary>
        private static void UpdateResultStatus(List<ResultStatus> status, TestResult result)
        {
            if (status.Any(s => s == ResultStatus.Failed))
                result.Status = ResultStatus.Failed;
            else if (status.All(s => s == ResultStatus.NotSupported))
                result.Status = ResultStatus.NotSupported;
            else if (status.Any(s => s == ResultStatus.Success) && status.Any(s => s == ResultStatus.NotSupported))
                result.Status = ResultStatus.Warning;
        }

        public override async Task SetupAsync(CancellationToken cancellationToken)
        {
            await base.SetupAsync(cancellationToken);

            // A null m_unitCaps makes m_ptzCaps null, which the check below turns into the same
            // NotSupported suite exception as an empty list.
            m_ptzCaps = m_unitCaps?.GetSubEntityCapsList(EntityType.Ptz);
            if (m_ptzCaps == null || !m_ptzCaps.Any())
                throw new TestSuiteException(ResultStatus.NotSupported, "No PTZ capabilities.", null);
        }
    }
}
