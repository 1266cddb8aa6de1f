using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Genetec.DeviceIntegration.Extensions.Interfaces;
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

        private async Task<PresetResponse> SetPreset(int id, EntityCaps ptzCaps, CancellationToken token)
        {
            try
            {
                var status = await DoPtzCommand(ParameterType.PtzHardwareGotoPresetSupport, ptzCaps, new Command { CommandType = CommandType.SetPreset, EntityGuid = ptzCaps.Guid, Params = { new ParamValuePairResponse(ParameterType.PtzPresetIdNb, Convert.ToString(id)) } });
                var coordinates = await GetPtzPosition(ptzCaps, token);
                return new PresetResponse(status, coordinates);
            }
            catch (Exception ex)
            {
                LogError(ex, 0);
                return new PresetResponse(ResultStatus.Abort, null);
            }
        }
        private async Task<PresetResponse> GotoPreset(int id, EntityCaps ptzCaps, CancellationToken token)
        {
            try
            {
                var status = await DoPtzCommand(ParameterType.PtzHardwareGotoPresetSupport, ptzCaps, new Command { CommandType = CommandType.GotoPreset, EntityGuid = ptzCaps.Guid, Params = { new ParamValuePairResponse(ParameterType.PtzPresetIdNb, Convert.ToString(id)) } });
                var coordinates = await GetPtzPosition(ptzCaps, token);
                return new PresetResponse(status, coordinates);
            }
            catch (Exception ex)
            {
                LogError(ex, 0);
                return new PresetResponse(ResultStatus.Abort, null);
            }
        }

        private async Task<ResultStatus> ExecuteGotoRelative(int x, int y, EntityCaps ptzCaps)
            => await DoPtzCommand(ParameterType.PtzHardwareGotoRelativePositionSupport, ptzCaps, new Command { CommandType = CommandType.GotoRelative, EntityGuid = ptzCaps.Guid, Params = { new ParamValuePairResponse(ParameterType.GotoX, Convert.ToString(x)), new ParamValuePairResponse(ParameterType.GotoY, Convert.ToString(y)), } });
        private async Task<ResultStatus> ExecutePanTilt(int panSpeed, int tiltSpeed, EntityCaps ptzCaps, int msTime, CancellationToken cancellationToken)
        {
            var status = await DoPtzCommand(ParameterType.PtzHardwareMoveSupport, ptzCaps, new Command { CommandType = CommandType.PanTiltStart, EntityGuid = ptzCaps.Guid, Params = { new ParamValuePairResponse(ParameterType.PtzPanning, Convert.ToString(panSpeed)), new ParamValuePairResponse(ParameterType.PtzTilting, Convert.ToString(tiltSpeed)) } });
            if (status == ResultStatus.Abort)
                return status;

            cancellationToken.WaitHandle.WaitOne(msTime);
            cancellationToken.ThrowIfCancellationRequested();

            status = await DoPtzCommand(ParameterType.PtzHardwareStopSupport, ptzCaps, new Command { CommandType = CommandType.PanTiltStop, EntityGuid = ptzCaps.Guid });

            return status;
        }
        private async Task<ResultStatus> DoPtzCommand(ParameterType supportedParameter, EntityCaps ptzCaps, Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.Command cmd)
        {
            if (ptzCaps == null)
            {
                LogNotSupported("Ptz capabilities list is null.");
                return ResultStatus.Unknown;
            }

            if (!IsPtzCommandSupported(ptzCaps, supportedParameter))
            {
                LogNotSupported("Command is not supported.");
                return ResultStatus.Unknown;
            }

            await m_extensionWrapper.ConvertAndSendCommandAsync(cmd);
            return ResultStatus.Information;
        }

        private async Task<PtzNormalizedCoordinates> GetPtzPosition(EntityCaps ptzCaps, CancellationToken token)
        {
            if (!IsPtzCommandSupported(ptzCaps, ParameterType.GetPtzCoordinates))
                return null;

            var ptzPositionString = await m_extensionWrapper.RequestPtzCoordinatesAsync(ptzCaps.Guid, token);
            if (ptzPositionString == null)
                return null;

            return PtzNormalizedCoordinates.Deserialize(ptzPositionString);
        }

        protected bool IsPtzCommandSupported(EntityCaps ptzCaps, ParameterType parameterType)
        {
            var capability = false;
            return ptzCaps?.Params.Contains(parameterType) == true
                && ptzCaps.Params[parameterType].TryGetBoolValue(out capability)
                && capability;
        }

        private int GetCorrectedPtzDegree(int rangeMin, int rangeMax, int divisor)
        {
            var rangeMiddle = Math.Abs(rangeMax - rangeMin) / divisor * (rangeMax > rangeMin ? 1 : -1);
            return rangeMin + rangeMiddle;
        }

        private static void UpdateResultStatus(List<ResultStatus> status, TestResult result)
        {
            if (status.Any(s => s == ResultStatus.Abort))
                result.Status = ResultStatus.Abort;
            else if (status.All(s => s == ResultStatus.Unknown))
                result.Status = ResultStatus.Unknown;
            else if (status.Any(s => s == ResultStatus.Information) && status.Any(s => s == ResultStatus.Unknown))
                result.Status = ResultStatus.Warning;
        }

        public override async Task SetupAsync(CancellationToken cancellationToken)
        {
            await base.SetupAsync(cancellationToken);

            m_ptzCaps = m_unitCaps?.GetSubEntityCapsList(EntityType.Ptz);
            if (m_ptzCaps == null || !m_ptzCaps.Any())
                throw new TestSuiteException(ResultStatus.Unknown, "No PTZ capabilities.", null);
        }
    }
}
