// Stand-in for the extension's PTZ part: it sends PTZ commands to the simulated unit's motors, reads their
// coordinates, and traces each command with the motor's position before and after it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.Utils.Telnet;

namespace ExtensionWrapper
{
    public partial class ExtensionWrapperBase
    {
        private const string PtzLocation = "TPtz";

        // The capability that the unit itself must report to carry out each PTZ command.
        private static readonly Dictionary<CommandType, ParameterType> s_ptzCommandSupport = new Dictionary<CommandType, ParameterType>
        {
            { CommandType.GotoRelative, ParameterType.PtzHardwareGotoRelativePositionSupport },
            { CommandType.GotoAbsolute, ParameterType.PtzHardwareGotoAbsolutePositionSupport },
            { CommandType.PanTiltStart, ParameterType.PtzHardwareMoveSupport },
            { CommandType.PanTiltStop, ParameterType.PtzHardwareStopSupport },
            { CommandType.ZoomStart, ParameterType.PtzHardwareZoomSupport },
            { CommandType.ZoomStop, ParameterType.PtzHardwareStopSupport },
            { CommandType.PresetStore, ParameterType.ActionStorePresetPosition },
            { CommandType.PresetGoto, ParameterType.ActionGoPresetPosition },
        };

        partial void OnPtzCommand(SimulatedUnit unit, Command command, ref bool handled)
        {
            var motor = unit.GetPtzMotor(command.EntityGuid);
            if (motor == null || !s_ptzCommandSupport.TryGetValue(command.CommandType, out var support))
                return;
            handled = true;
            if (!UnitSupports(unit, command.EntityGuid, support))
            {
                Trace(unit.Guid, PtzLocation, TraceLevel.Error, $"{command.CommandType} on {command.EntityGuid} refused by the unit: no {support}");
                return;
            }

            double Value(ParameterType type) => double.Parse(command.Params.First(p => p.Param == type).Value, CultureInfo.InvariantCulture);
            string before = PtzPosition(motor);
            switch (command.CommandType)
            {
                case CommandType.GotoRelative: motor.GotoRelative(Value(ParameterType.GotoX), Value(ParameterType.GotoY)); break;
                case CommandType.GotoAbsolute: motor.GotoAbsolute(Value(ParameterType.GotoX), Value(ParameterType.GotoY)); break;
                case CommandType.PanTiltStart: motor.MovePanTilt(Value(ParameterType.PtzPanning), Value(ParameterType.PtzTilting)); break;
                case CommandType.PanTiltStop: motor.MovePanTilt(0, 0); break;
                case CommandType.ZoomStart: motor.MoveZoom(Value(ParameterType.PtzZooming)); break;
                case CommandType.ZoomStop: motor.MoveZoom(0); break;
                case CommandType.PresetStore: motor.StorePreset((int)Value(ParameterType.PresetId)); break;
                case CommandType.PresetGoto:
                    if (!motor.GotoPreset((int)Value(ParameterType.PresetId)))
                    {
                        Trace(unit.Guid, PtzLocation, TraceLevel.Error, $"No preset {Value(ParameterType.PresetId)} stored on {command.EntityGuid}");
                        return;
                    }
                    break;
            }
            string parameters = string.Join(", ", command.Params.Select(p => p.Param + "=" + p.Value));
            Trace(unit.Guid, PtzLocation, TraceLevel.Info70, $"{command.CommandType}({parameters}) on {command.EntityGuid}: {before} -> {PtzPosition(motor)}");
        }

        /// <summary>The motor's normalized coordinates with its ranges, or null if the unit cannot read them.</summary>
        public string RequestPtzCoordinates(Guid ptzGuid, CancellationToken cancellationToken)
        {
            var unit = GetUnitOfEntity(ptzGuid);
            var motor = unit?.GetPtzMotor(ptzGuid);
            if (motor == null || !UnitSupports(unit, ptzGuid, ParameterType.GetPtzCoordinates))
            {
                Trace(unit?.Guid ?? Guid.Empty, PtzLocation, TraceLevel.Warning, $"No PTZ coordinates from {ptzGuid}");
                return null;
            }

            double Normalized(double value, double min, double max) => max > min ? (value - min) / (max - min) : 0;
            return string.Format(CultureInfo.InvariantCulture, "Pan={0};Tilt={1};Zoom={2};PanMin={3};PanMax={4};TiltMin={5};TiltMax={6};ZoomMin={7};ZoomMax={8}",
                Normalized(motor.Pan, motor.PanMin, motor.PanMax) * 2 - 1, Normalized(motor.Tilt, motor.TiltMin, motor.TiltMax) * 2 - 1,
                Normalized(motor.Zoom, motor.ZoomMin, motor.ZoomMax), motor.PanMin, motor.PanMax, motor.TiltMin, motor.TiltMax, motor.ZoomMin, motor.ZoomMax);
        }

        private static bool UnitSupports(SimulatedUnit unit, Guid entityGuid, ParameterType capability)
            => unit.FindEntity(entityGuid).Params.TryGetValue(capability, out bool supported) && supported;

        private static string PtzPosition(PtzMotor motor)
            => string.Format(CultureInfo.InvariantCulture, "pan {0:0.##}, tilt {1:0.##}, zoom {2:0.##}x", motor.Pan, motor.Tilt, motor.Zoom);
    }
}
