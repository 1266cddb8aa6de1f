/*
 * Carries the result of SetEncryptionAsync, which is either an error message or the refreshed unit
 * capabilities.
 */
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace ExtensionTests
{
    public class SetEncryptionResponse
    {
        public string ErrorMessage;
        public EntityCaps UnitCaps;
    }
}
