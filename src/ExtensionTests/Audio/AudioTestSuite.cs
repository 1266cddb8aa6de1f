/*
 * Defines audio certification tests that send configuration changes to audio inputs and outputs
 * through the extension wrapper and grade each response. Every test passes a callback to the
 * inherited SetConfigTest, which supplies entity capabilities. The callback builds SetConfigParams
 * keyed by the entity Guid, awaits SetConfigAsync, and hands the outcome to ProcessSetConfigResult
 * to set a status and log a line. Gain tests write two fixed values into one TestResult.
 * List-driven tests split a comma-separated capability string and collect one TestResult per value
 * in a CompositeTestResult. ProgressStep is first divided by the number of planned requests, and
 * each request is followed by one Progress call.
 */
using ExtensionWrapper;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests.Audio
{
    [TestSuiteDescription(Name = "Audio Suite", Description = "Tests audio settings.", Path="Audio", Order = 4)]
    public class AudioTestSuite : SetConfigTestSuite
    {
        #region Constructor
        /// <summary>
        /// Sets the inherited m_entityTypes to the two audio entity types; no method in this class
        /// reads the list itself.
        /// </summary>
        public AudioTestSuite(TestEngine engine) : base(engine)
        {
            m_entityTypes = new List<EntityType>()
            {
                EntityType.AudioInput,
                EntityType.AudioOutput
            };
        }
        #endregion

        #region Method
        /// <summary>
        /// Change audio codec (audio input or output) gain (volume) to min and max value.
        /// </summary>
        /// <param name="entityType">Either an audio input or audio output type.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Result of the test.</returns>
        protected async Task<AbsTestResult> ChangeAudioCodecGain(EntityType entityType, CancellationToken cancellationToken)
        {
            // AudioInput maps to AudioInputGain and every other type, including AudioOutput, maps
            // to AudioOutputVolume, so one body drives both encoder gain and decoder volume.
            ParameterType paramType = (entityType == EntityType.AudioInput) ? ParameterType.AudioInputGain
                                                                            : ParameterType.AudioOutputVolume;
            // The callback receives the capabilities of the entity under test (its Guid and
            // Params) and a telnet trace, which this body ignores; the result it returns is what
            // the outer await yields.
            return await SetConfigTest(entityType, cancellationToken, async (audioCodecCaps, telnetTrace) =>
            {
                // One TestResult covers both writes; it starts as Success and
                // ProcessSetConfigResult never turns Failed back into Success, so a failed minimum
                // stays Failed even if the maximum then succeeds.
                TestResult testResult = BuildTestResult(ResultStatus.Success);

                // Test min value
                m_engine.ProgressStep /= 2;
                // ProgressStep was just halved because this body makes exactly two set-config
                // calls, each followed by one Progress call; the minimum written is 0.
                int min = 0;
                // A fresh SetConfigParams per request carries only the entity Guid and one
                // parameter pair, so each request changes a single setting.
                var minSetConfigParam = new SetConfigParams
                {
                    EntityGuid = audioCodecCaps.Guid
                };
                minSetConfigParam.Params.Add(new ParamValuePair(paramType, min));
                ExtensionWrapperResult result = await m_extensionWrapper.SetConfigAsync(minSetConfigParam,
                                                                                        cancellationToken);

                // Integer division by 10 formats the raw value as a percentage in the log: 0 shows
                // as 0% and 1000 as 100%.
                ProcessSetConfigResult($"Setting {entityType} gain to {min/10}%", testResult, result);
                m_engine.Progress();

                // Test max value
                int max = 1000;
                // The maximum, 1000, goes in a second request built the same way; only the result
                // variable is reused.
                var maxSetConfigParam = new SetConfigParams
                {
                    EntityGuid = audioCodecCaps.Guid
                };
                maxSetConfigParam.Params.Add(new ParamValuePair(paramType, max));
                result = await m_extensionWrapper.SetConfigAsync(maxSetConfigParam, cancellationToken);
                ProcessSetConfigResult($"Setting {entityType} gain to {max / 10}%", testResult, result);
                m_engine.Progress();

                // The shared result holds the worse outcome of the two writes.
                return testResult;
            });
        }

        [TestDescription(Name = nameof(ChangeAudioDecoderGain), Description = "For each audio output, change audio decoder gain (volume) to min and max value.",
                            RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.ChangeAudioDecoderGain,
                            RequiredCaps = "AudioOut/Volume", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeAudioDecoderGain(CancellationToken cancellationToken)
        {
            // Output entities take the AudioOutputVolume branch of ChangeAudioCodecGain.
            return await ChangeAudioCodecGain(EntityType.AudioOutput, cancellationToken);
        }

        [TestDescription(Name = nameof(ChangeAudioEncoderGain), Description = "For each audio input, change audio encoder gain to min and max value.",
                    RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.ChangeAudioEncoderGain,
                    RequiredCaps = "AudioIn/Gain", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeAudioEncoderGain(CancellationToken cancellationToken)
        {
            // Input entities take the AudioInputGain branch of ChangeAudioCodecGain.
            return await this.ChangeAudioCodecGain(EntityType.AudioInput, cancellationToken);
        }

        [TestDescription(Name = nameof(ChangeAudioEncoderInputType),
                            Description = "For each audio input, change the audio input type to all supported type (for instance, mic, line, internal).",
                            RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.ChangeAudioEncoderInputType,
                            RequiredCaps = @"AudioIn/ConnectionTypes/UnicastUdp OR AudioIn/ConnectionTypes/MulticastUdp OR 
                    AudioIn/ConnectionTypes/UnicastTcp OR AudioIn/ConnectionTypes/RtspOverHttp OR 
                    AudioIn/ConnectionTypes/RtspOverTcp OR AudioIn/ConnectionTypes/Http",
                            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeAudioEncoderInputType(CancellationToken cancellationToken)
        {
            // Sends every advertised input type in turn, one request per type, recording each
            // outcome as its own TestResult inside the composite.
            return await SetConfigTest(EntityType.AudioInput, cancellationToken, async (audioEncoderCaps, telnetTrace) =>
            {
                CompositeTestResult compositeResult = BuildCompositeTestResult();
                // AudioInputSupportedTypes holds a comma-separated list; Split does no trimming,
                // so "mic, line" yields "mic" and " line" with its leading space, and each string
                // is sent exactly as split.
                Parameter param = audioEncoderCaps.Params[ParameterType.AudioInputSupportedTypes];
                string[] inputTypes = param.Value.Split(',');
                if (inputTypes.Length > 0)
                {
                    // Each type gets an equal share of the progress step: three types divide it by
                    // 3, matching the three Progress calls in the loop.
                    m_engine.ProgressStep /= inputTypes.Length;
                }
                else
                {
                    LogFailure($"{EntityType.AudioInput} audio encoder has no input type.");
                    compositeResult.AddIntermediateResult(BuildTestResult(ResultStatus.Failed));
                }

                foreach (string inputType in inputTypes)
                {
                    TestResult testResult = BuildTestResult(ResultStatus.Success);
                    var setConfigParams = new SetConfigParams
                    {
                        EntityGuid = audioEncoderCaps.Guid,
                    };
                    setConfigParams.Params.Add(new ParamValuePair(ParameterType.AudioInputType, inputType));
                    ExtensionWrapperResult result = await m_extensionWrapper.SetConfigAsync(setConfigParams,
                        cancellationToken);

                    ProcessSetConfigResult($"Input type: {inputType}", testResult, result);
                    m_engine.Progress();
                    // Each result joins the composite before MustBeInterrupted is asked, so an
                    // early return still includes the value that caused it.
                    compositeResult.AddIntermediateResult(testResult);
                    if (this.MustBeInterrupted(compositeResult))
                    {
                        return compositeResult;
                    }
                }

                return compositeResult;
            });
        }

        [TestDescription(Name = "ChangeAudioEncoderSamplingRate",
                    Description = "For each audio input, change the audio encoder sampling rate to all supported values.",
                    RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.ChangeAudioEncoderSamplingRate,
                    RequiredCaps = "AudioIn/SamplingRate", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeAudioEncoderSamplingRate(CancellationToken cancellationToken)
        {
            return await SetConfigTest(EntityType.AudioInput, cancellationToken, async (audioEncoderCaps, telnetTrace) =>
            {
                CompositeTestResult compositeResult = BuildCompositeTestResult();
                // Boolean.Parse accepts true or false in any letter case and throws
                // FormatException for anything else, so a malformed capability value ends the
                // callback with an exception instead of a status.
                bool canChangeSamplingRate = Boolean.Parse(audioEncoderCaps.Params[ParameterType.AudioInputChangeSamplingRate].Value);
                if (canChangeSamplingRate)
                {
                    Parameter param = audioEncoderCaps.Params[ParameterType.AudioInputSupportedSamplingRates];
                    // Sampling rates are sent as the raw strings from the capability list; for
                    // example "8000,16000" gives two requests and halves the progress step.
                    string[] samplingRates = param.Value.Split(',');

                    if (samplingRates.Length > 0)
                    {
                        m_engine.ProgressStep /= samplingRates.Length;
                    }

                    foreach (string samplingRate in samplingRates)
                    {
                        TestResult testResult = BuildTestResult(ResultStatus.Success);
                        var setConfigParams = new SetConfigParams
                        {
                            EntityGuid = audioEncoderCaps.Guid,
                        };
                        setConfigParams.Params.Add(new ParamValuePair(ParameterType.AudioInputSamplingRate, samplingRate));
                        ExtensionWrapperResult result = await m_extensionWrapper.SetConfigAsync(setConfigParams,
                            cancellationToken);

                        ProcessSetConfigResult($"Sampling rate: {samplingRate}", testResult, result);
                        m_engine.Progress();
                        compositeResult.AddIntermediateResult(testResult);
                        if (this.MustBeInterrupted(compositeResult))
                        {
                            return compositeResult;
                        }
                    }
                }
                else // Cannot change value.
                {
                    // When the capability flag is false, no request is sent, ProgressStep stays
                    // undivided, and the composite holds a single NotSupported result.
                    LogNotSupported("AudioEncoder doesn't support changing sampling rate.");
                    compositeResult.AddIntermediateResult(BuildTestResult(ResultStatus.NotSupported));
                }

                return compositeResult;
            });
        }

        [TestDescription(Name = "ChangeAudioEncoderBitRate",
                            Description = "For each audio input, change the audio encoder bit rate to all supported values.",
                            RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.ChangeAudioEncoderBitRate,
                            RequiredCaps = "AudioIn/BitRate", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeAudioEncoderBitRate(CancellationToken cancellationToken)
        {
            return await SetConfigTest(EntityType.AudioInput, cancellationToken, async (audioEncoderCaps, telnetTrace) =>
            {
                CompositeTestResult compositeResult = BuildCompositeTestResult();
                // Same gate as the sampling-rate test, read from AudioInputChangeBitRate and
                // parsed under the same Boolean.Parse rules.
                if (Boolean.Parse(audioEncoderCaps.Params[ParameterType.AudioInputChangeBitRate].Value))
                {
                    Parameter param = audioEncoderCaps.Params[ParameterType.AudioInputSupportedBitRates];
                    // Each comma-separated bit rate becomes one request; three rates divide the
                    // progress step by 3.
                    string[] bitRates = param.Value.Split(',');
                    if (bitRates.Length > 0)
                    {
                        m_engine.ProgressStep /= bitRates.Length;
                    }
                    foreach (string bitRate in bitRates)
                    {
                        TestResult testResult = BuildTestResult(ResultStatus.Success);
                        var setConfigParams = new SetConfigParams
                        {
                            EntityGuid = audioEncoderCaps.Guid,
                        };
                        setConfigParams.Params.Add(new ParamValuePair(ParameterType.AudioInputBitRate, bitRate));
                        ExtensionWrapperResult result = await m_extensionWrapper.SetConfigAsync(setConfigParams,
                            cancellationToken);

                        ProcessSetConfigResult($"Bit rate: {bitRate}", testResult, result);
                        m_engine.Progress();
                        compositeResult.AddIntermediateResult(testResult);
                        if (this.MustBeInterrupted(compositeResult))
                        {
                            return compositeResult;
                        }
                    }
                }
                else // Cannot change value.
                {
                    LogNotSupported("AudioEncoder doesn't support changing bit rate.");
                    compositeResult.AddIntermediateResult(BuildTestResult(ResultStatus.NotSupported));
                }

                return compositeResult;
            });
        }

        [TestDescription(Name = "ChangeAudioEncoderDataFormat",
                            Description = "For each audio input, change the audio encoder data format to all supported values.",
                            RequirementLevel = TestRequirementLevel.Optional, Order = (int)TestOrder.ChangeAudioEncoderDataFormat,
                            RequiredCaps = "AudioIn/DataFormats/g711 AND AudioIn/DataFormats/AAC", ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> ChangeAudioEncoderDataFormat(CancellationToken cancellationToken)
        {
            return await SetConfigTest(EntityType.AudioInput, cancellationToken, async (audioEncoderCaps, telnetTrace) =>
            {
                CompositeTestResult compositeResult = BuildCompositeTestResult();
                var param = audioEncoderCaps.Params[ParameterType.AudioInputSupportedDataFormats];
                string[] dataFormats = param.Value.Split(',');
                // At least two formats are needed, since with one there is nothing to switch to
                // and that case is reported as NotSupported; for "g711,AAC" the step is halved and
                // both formats are set in turn, ending on the last one listed.
                if (dataFormats.Length > 1)
                {
                    m_engine.ProgressStep /= dataFormats.Length;
                    foreach (string dataFormat in dataFormats)
                    {
                        TestResult testResult = BuildTestResult(ResultStatus.Success);
                        var setConfigParams = new SetConfigParams
                        {
                            EntityGuid = audioEncoderCaps.Guid,
                        };
                        setConfigParams.Params.Add(new ParamValuePair(ParameterType.AudioInputDataFormat, dataFormat));
                        ExtensionWrapperResult result = await m_extensionWrapper.SetConfigAsync(setConfigParams,
                            cancellationToken);

                        ProcessSetConfigResult($"Data Format: {dataFormat}", testResult, result);
                        m_engine.Progress();
                        compositeResult.AddIntermediateResult(testResult);
                        if (this.MustBeInterrupted(compositeResult))
                        {
                            return compositeResult;
                        }
                    }
                }
                else // Only one supported value.
                {
                    LogNotSupported("AudioEncoder only supports one codec.");
                    compositeResult.AddIntermediateResult(BuildTestResult(ResultStatus.NotSupported));
                }

                return compositeResult;
            });
        }

        /// <summary>
        /// Processes <paramref name="extensionResult"/>.
        /// </summary>
        /// <param name="message">Test message.</param>
        /// <param name="result">Test result to update.</param>
        /// <param name="extensionResult">The resul to process.</param>
        private void ProcessSetConfigResult(string message, TestResult result, ExtensionWrapperResult extensionResult)
        {
            // A successful wrapper call sets Success only if no earlier call has already marked
            // this result Failed.
            if (extensionResult.Succeeded)
            {
                if (result.Status != ResultStatus.Failed)
                    result.Status = ResultStatus.Success;
                message += $"... {ResultStatus.Success}.";
            }
            else
            {
                // A failure always overrides the status, and the wrapper's details are logged
                // before the summary line.
                result.Status = ResultStatus.Failed;
                LogFailure(extensionResult.GetDetails());
                message += $"... {ResultStatus.Failed}.";
            }
            // The summary joins the caller's text and the outcome, e.g. "Input type: mic...
            // Success."
            LogAppend(message);
        }
        #endregion

        #region Enum
        /// <summary>
        /// Supplies the Order values, cast to int, used in the TestDescription attributes: 1 for
        /// decoder gain through 6 for data format. Last implicitly takes 7, and no attribute uses
        /// it or Undefined.
        /// </summary>
        protected enum TestOrder : int
        {
            Undefined = 0,
            ChangeAudioDecoderGain = 1,
            ChangeAudioEncoderGain = 2,
            ChangeAudioEncoderInputType = 3,
            ChangeAudioEncoderSamplingRate = 4,
            ChangeAudioEncoderBitRate = 5,
            ChangeAudioEncoderDataFormat = 6,
            Last
        }
        #endregion
    }
}
