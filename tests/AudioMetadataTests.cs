using System;
using System.Linq;
using ExtensionTests.Audio;
using ExtensionTests.Metadata;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Xunit;

namespace ExtensionTests.Tests
{
    public class AudioMetadataTests : UnitTestBase
    {
        /// <summary>
        /// The tests look this input up on the started unit, so it must be the guid of an audio
        /// input in the default description.
        /// </summary>
        private static readonly Guid Input1 = new Guid("00000000-0000-0000-0000-000000003001");

        [Fact]
        public void AudioSuiteSetsEveryValueOnTheUnit()
        {
            var unit = Start(Harness.Describe());
            var results = Harness.Run<AudioTestSuite>(Harness.Engine());

            // The suite is expected to run exactly six tests, so adding or removing one changes
            // this count.
            Assert.Equal(6, results.Count);
            Assert.All(results, r => Assert.Equal(ResultStatus.Success, r.Status));
            var input = unit.FindEntity(Input1);
            Assert.Equal("1000", input.Params[ParameterType.AudioInputGain].Value);
            Assert.Equal("16000", input.Params[ParameterType.AudioInputSamplingRate].Value);
            Assert.Equal("AAC", input.Params[ParameterType.AudioInputDataFormat].Value);
            // The output volume is read from the unit's capabilities, not from an entity looked up
            // by guid.
            Assert.Equal("1000", unit.Caps.GetSubEntityCaps(EntityType.AudioOutput).Params[ParameterType.AudioOutputVolume].Value);
        }

        [Fact]
        public void AValueThatTheUnitRejectsFailsTheTest()
        {
            var description = Harness.Describe();
            // Only the bit rate of 64000 is refused, so the other bit rates that the test sets
            // still go through.
            description.Rejects.Add(new EntityParameter { Guid = Input1, Param = ParameterType.AudioInputBitRate, Value = "64000" });
            // A gain of 0 is the minimum that the gain test sets.
            description.Rejects.Add(new EntityParameter { Guid = Input1, Param = ParameterType.AudioInputGain, Value = "0" });
            Start(description);

            var results = Harness.Run<AudioTestSuite>(Harness.Engine());
            var result = results.Result("ChangeAudioEncoderBitRate");

            Assert.Equal(ResultStatus.Failed, result.Status);
            Assert.Contains("Bit rate: 64000... Failed.", result.Log);
            // The maximum gain that the unit then accepts does not hide the refused minimum.
            Assert.Equal(ResultStatus.Failed, results.Result("ChangeAudioEncoderGain").Status);
            Assert.Contains("Setting AudioInput gain to 100%... Success.", results.Result("ChangeAudioEncoderGain").Log);
        }

        [Fact]
        public void InputsThatCannotChangeTheirRatesDoNotSupportTheTest()
        {
            var description = Harness.Describe();
            foreach (var input in description.EntityCaps.GetSubEntityCapsList(EntityType.AudioInput))
            {
                input.Params.Set(ParameterType.AudioInputChangeSamplingRate, false);
                input.Params.Set(ParameterType.AudioInputChangeBitRate, false);
            }
            Start(description);

            var results = Harness.Run<AudioTestSuite>(Harness.Engine());

            Assert.Equal(ResultStatus.NotSupported, results.Result("ChangeAudioEncoderSamplingRate").Status);
            Assert.Equal(ResultStatus.NotSupported, results.Result("ChangeAudioEncoderBitRate").Status);
        }

        [Fact]
        public void MetadataStreamsMustEachNameAnEncoder()
        {
            var description = Harness.Describe();
            Start(description);
            Assert.Equal(ResultStatus.Success, Harness.Run<ExtensionMetadataTestSuite>(Harness.Engine()).Single().Status);

            // The unit is already started: the test relies on it seeing this later change to the
            // description. A new guid matches no video encoder.
            description.EntityCaps.GetSubEntityCapsList(EntityType.MetadataStream)[1].Params.Set(ParameterType.OwnerInterfaceId, Guid.NewGuid());
            var failed = Harness.Run<ExtensionMetadataTestSuite>(Harness.Engine()).Single();
            Assert.Equal(ResultStatus.Failed, failed.Status);
            Assert.Contains("the video encoder was not found", failed.Log);

            // With no metadata stream left, the result is NotSupported rather than Failed.
            description.EntityCaps.SubEntities.RemoveAll(e => e.Type == EntityType.MetadataStream);
            Assert.Equal(ResultStatus.NotSupported, Harness.Run<ExtensionMetadataTestSuite>(Harness.Engine()).Single().Status);
        }
    }
}
