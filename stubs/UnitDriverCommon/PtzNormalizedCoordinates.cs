// Stand-in for the unit-driver common PTZ coordinates: normalized pan and tilt (-1 to 1) and zoom (0 to 1), read
// from the extension's "Pan=..;Tilt=..;Zoom=..;PanMin=..;PanMax=..;TiltMin=..;TiltMax=..;ZoomMin=..;ZoomMax=.." text.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnitDriverCommon
{
    public class PtzNormalizedCoordinates
    {
        private readonly Dictionary<string, double> m_values;

        private PtzNormalizedCoordinates(Dictionary<string, double> values)
        {
            m_values = values;
        }

        /// <summary>Pan in the motor's legacy unit (degrees).</summary>
        public double LegacyPanValue => Legacy("Pan", (m_values["Pan"] + 1) / 2);

        /// <summary>Tilt in the motor's legacy unit (degrees).</summary>
        public double LegacyTiltValue => Legacy("Tilt", (m_values["Tilt"] + 1) / 2);

        /// <summary>Zoom in the motor's legacy unit (zoom ratio).</summary>
        public double LegacyZoomValue => Legacy("Zoom", m_values["Zoom"]);

        public static PtzNormalizedCoordinates Deserialize(string coordinates)
        {
            return new PtzNormalizedCoordinates(coordinates.Split(';').Select(p => p.Split('='))
                .ToDictionary(p => p[0], p => double.Parse(p[1], CultureInfo.InvariantCulture)));
        }

        private double Legacy(string axis, double fraction) => m_values[axis + "Min"] + fraction * (m_values[axis + "Max"] - m_values[axis + "Min"]);
    }
}
