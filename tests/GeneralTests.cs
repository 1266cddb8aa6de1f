using System.IO;
using System.Linq;
using ExtensionTests.General;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Xunit;

namespace ExtensionTests.Tests
{
    public class GeneralTests : UnitTestBase
    {
        [Fact]
        public void UnitDriverSuiteRunsEveryJob()
        {
            var unit = Start(Harness.Describe());
            var results = Harness.Run<UnitDriverGeneralTestSuite>(Harness.Engine());

            Assert.All(results, r => Assert.Equal(ResultStatus.Success, r.Status));
            Assert.Contains("Successfully added unit with guid " + unit.Guid, results.Result("AddUnit").Log);
            Assert.Contains("<Params Param=\"FirmwareVersion\" Value=\"1.0.0\" />", results.Result("GetCapabilities").Log);
            Assert.Contains("<Type>VideoStream</Type>", results.Result("ExtractCapabilities").Log);
            Assert.Contains("320x240\r\n640x480\r\n1280x720\r\n1920x1080".Replace("\r\n", System.Environment.NewLine), results.Result("SupportedResolutions").Log);
            Assert.Equal(new[] { "IrCutFilterDay", "IrCutFilterNight" }, unit.ReceivedEncoderCommands);
        }
    }
}
