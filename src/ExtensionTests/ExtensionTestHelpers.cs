/*
 * Reads boolean capability flags from an EntityCaps parameter map for extension tests, treating a
 * missing or unparsable value as unsupported.
 */
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace ExtensionTests
{
    public static class ExtensionTestHelpers
    {
        public static readonly string[] EXTENSIONS_SUPPORTING_ONE_STREAM_PER_CODEC = { "Axis" };

        /// <summary>
        /// Members take values 0 to 13 in declaration order, so General is 0 and StateChanging is
        /// 13.
        /// </summary>
        public enum TestSuiteOrder
        {
            General,
            MotionDetection,
            EventWithUserInteraction,
            Video,
            Audio,
            Ptz,
            VideoStreaming,
            VideoDecoding,
            VideoRendering,
            MetadataStreaming,
            Metadata,
            EventWithoutUserInteraction,
            Network,
            StateChanging
        }

        public static bool GetEntityParamSupported(EntityCaps entityCaps, Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType type)
        {
            bool result = false;
            if (entityCaps.Params.TryGetValue(type, out var paramValue))
            {
                // TryParse accepts only "true" or "false" in any letter case; any other text, such
                // as "1", leaves result false.
                bool.TryParse(paramValue.Value, out result);
            }

            return result;
        }

        public static bool GetVideoStreamParamSupported(this EntityCaps encoderCaps, Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType type)
        {
            bool result = false;
            // Any single video stream reporting true makes the encoder count as supported; no
            // video streams gives false.
            foreach (var subEntityCaps in encoderCaps.GetSubEntityCapsList(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.EntityType.VideoStream))
            {
                // A stream reporting false or an unparsable value is skipped rather than ending
                // the search.
                if (subEntityCaps.Params.TryGetValue(type, out var paramValue) && bool.TryParse(paramValue.Value, out var supported))
                {
                    if (supported)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }
    }
}
