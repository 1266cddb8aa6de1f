// Stand-in for a camera's PTZ motors: limits from the unit's own capabilities, gotos, moves at a speed for the
// real time between start and stop, and presets.
using System;
using System.Collections.Generic;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace Genetec.Simulation
{
    public partial class SimulatedUnit
    {
        private readonly Dictionary<Guid, PtzMotor> m_ptzMotors = new Dictionary<Guid, PtzMotor>();

        /// <summary>The motor of this PTZ entity, or null if the entity is not a PTZ of the unit.</summary>
        public PtzMotor GetPtzMotor(Guid entityGuid)
        {
            var entity = FindEntity(entityGuid);
            if (entity?.Type != EntityType.Ptz)
                return null;
            lock (m_ptzMotors)
            {
                if (!m_ptzMotors.TryGetValue(entityGuid, out var motor))
                    m_ptzMotors[entityGuid] = motor = new PtzMotor(entity);
                return motor;
            }
        }
    }

    /// <summary>A PTZ motor. Pan and tilt are in degrees, zoom is a ratio; speeds are units per second.</summary>
    public class PtzMotor
    {
        private readonly EntityCaps m_caps;
        private readonly Dictionary<int, double[]> m_presets = new Dictionary<int, double[]>();
        private double m_pan, m_tilt, m_zoom, m_panSpeed, m_tiltSpeed, m_zoomSpeed;
        private DateTime m_since = DateTime.UtcNow;

        public PtzMotor(EntityCaps caps)
        {
            m_caps = caps;
            m_pan = Clamp(0, PanMin, PanMax);
            m_tilt = Clamp(0, TiltMin, TiltMax);
            m_zoom = ZoomMin;
        }

        public double PanMin => Limit(ParameterType.PTZPanGotoMin, 0);
        public double PanMax => Limit(ParameterType.PTZPanGotoMax, 0);
        public double TiltMin => Limit(ParameterType.MinTilt, 0);
        public double TiltMax => Limit(ParameterType.MaxTilt, 0);
        public double ZoomMin => 1;
        public double ZoomMax => Limit(ParameterType.PtzMaximumZoomRatio, 1);

        public double Pan => Position(m_pan, m_panSpeed, PanMin, PanMax);
        public double Tilt => Position(m_tilt, m_tiltSpeed, TiltMin, TiltMax);
        public double Zoom => Position(m_zoom, m_zoomSpeed, ZoomMin, ZoomMax);

        public void GotoAbsolute(double pan, double tilt)
        {
            lock (m_presets)
            {
                Settle();
                m_pan = Clamp(pan, PanMin, PanMax);
                m_tilt = Clamp(tilt, TiltMin, TiltMax);
            }
        }

        public void GotoRelative(double pan, double tilt) => GotoAbsolute(Pan + pan, Tilt + tilt);

        /// <summary>Starts (or, at speed 0, stops) the pan and tilt.</summary>
        public void MovePanTilt(double panSpeed, double tiltSpeed)
        {
            lock (m_presets)
            {
                Settle();
                m_panSpeed = panSpeed;
                m_tiltSpeed = tiltSpeed;
            }
        }

        /// <summary>Starts (or, at speed 0, stops) the zoom: a positive speed zooms in.</summary>
        public void MoveZoom(double zoomSpeed)
        {
            lock (m_presets)
            {
                Settle();
                m_zoomSpeed = zoomSpeed;
            }
        }

        public void StorePreset(int id)
        {
            lock (m_presets)
                m_presets[id] = new[] { Pan, Tilt, Zoom };
        }

        /// <summary>Stops and goes to the stored preset; false if no preset has this id.</summary>
        public bool GotoPreset(int id)
        {
            lock (m_presets)
            {
                if (!m_presets.TryGetValue(id, out var preset))
                    return false;
                Settle();
                m_panSpeed = m_tiltSpeed = m_zoomSpeed = 0;
                m_pan = preset[0];
                m_tilt = preset[1];
                m_zoom = preset[2];
                return true;
            }
        }

        private double Limit(ParameterType type, double missing) => m_caps.Params.TryGetValue(type, out double value) ? value : missing;

        private double Position(double start, double speed, double min, double max)
        {
            lock (m_presets)
                return Clamp(start + speed * (DateTime.UtcNow - m_since).TotalSeconds, min, max);
        }

        private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

        /// <summary>Makes the current position the start of the next move.</summary>
        private void Settle()
        {
            m_pan = Pan;
            m_tilt = Tilt;
            m_zoom = Zoom;
            m_since = DateTime.UtcNow;
        }
    }
}
