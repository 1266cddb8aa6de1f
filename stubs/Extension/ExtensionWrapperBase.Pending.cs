// Stand-in for the extension: the members that later issues' jobs reach.
using System;
using System.Linq;
using System.Threading;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace ExtensionWrapper
{
    public partial class ExtensionWrapperBase
    {
        public void SetDefaultConfig(Guid guid, CancellationToken cancellationToken) => throw new NotImplementedException("Motion detection suite, and the event suites with and without user interaction");

        public void SetNtpConfig(string ntpServer, int ntpPort, int ntpInterval) => throw new NotImplementedException("Motion detection suite, and the event suites with and without user interaction");

        public string RequestPtzCoordinates(Guid ptzGuid, CancellationToken cancellationToken) => throw new NotImplementedException("PTZ suite: one partial class over seven files");
    }
}
