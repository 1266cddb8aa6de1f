/*
 * Gives task-based versions of the blocking calls on an ExtensionWrapperBase. Each call is wrapped
 * in a lambda, handed to one shared AsyncWorker and awaited, so every call on the wrapped
 * extension goes through the same worker instance. Most methods only pass their arguments through.
 * Some choose a different wrapped overload depending on an optional argument. SetEncryptionAsync
 * builds on SetConfigAsync and GetCapsAsync: it writes the encryption settings to each video
 * encoder, pauses briefly, then reads the unit capabilities again. ExtensionName and
 * GetBaseRegistry call the wrapped object directly and do not go through the worker.
 */
using Genetec.Concurrency.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests
{
    public class AsyncExtensionWrapper
    {
        private readonly ExtensionWrapper.ExtensionWrapperBase m_ext;
        /// <summary>
        /// This one worker is created with the wrapper and shared by all the async methods below.
        /// </summary>
        private readonly AsyncWorker m_worker = AsyncWorker.Create(nameof(AsyncExtensionWrapper));

        public AsyncExtensionWrapper(ExtensionWrapper.ExtensionWrapperBase extensionWrapper)
        {
             m_ext = extensionWrapper;
        }

        /// <summary>
        /// This is evaluated on every read, so each access calls the wrapped extension again.
        /// </summary>
        public ExtensionWrapper.ExtensionNameEnum ExtensionName => m_ext.ExtensionName();

        public async Task SetDefaultConfigAsync(Guid guid, CancellationToken cancellationToken)
        {
            await m_worker.ExecuteAsync(() => m_ext.SetDefaultConfig(guid, cancellationToken));
        }

        public async Task SetNtpConfigAsync(string ntpServer, int ntpPort, int ntpInterval)
        {
            await m_worker.ExecuteAsync(() =>
            {
                m_ext.SetNtpConfig(ntpServer, ntpPort, ntpInterval);
            });
        }

        public async Task<ExtensionWrapper.ExtensionWrapperResult> ValidateConfigAsync(Guid streamGuid, String trace, CancellationToken cancellationToken)
        {
            return await m_worker.ExecuteAsync(() => m_ext.ValidateConfig(streamGuid, trace, cancellationToken));
        }

        public async Task<ExtensionWrapper.ExtensionWrapperResult> ValidateConfigAsync(Guid streamGuid, String trace, String configName, String configValue, CancellationToken cancellationToken)
        {
            return await m_worker.ExecuteAsync(() => m_ext.ValidateConfig(streamGuid, trace, cancellationToken, configName, configValue));
        }

        public async Task<String> RequestPtzCoordinatesAsync(Guid ptzGuid, CancellationToken cancellationToken)
        {
            return await m_worker.ExecuteAsync(() => m_ext.RequestPtzCoordinates(ptzGuid, cancellationToken));
        }

        public async Task<ExtensionWrapper.AddUnitExtensionWrapperResult> AddUnitAsync(UnitConfig unitConfig, CancellationToken cancellationToken, int addUnitTimeout)
        {
            return await m_worker.ExecuteAsync(() => m_ext.AddUnit(unitConfig, cancellationToken, addUnitTimeout));
        }

        public async Task DeleteUnitAsync(Guid unitGuid)
        {
            await m_worker.ExecuteAsync(() => m_ext.DeleteUnit(unitGuid));
        }

        public async Task RebootUnitAsync(Guid uniGuid)
        {
            await m_worker.ExecuteAsync(() => m_ext.RebootUnit(uniGuid));
        }

        public async Task<ExtensionWrapper.GetCapsExtensionWrapperResult> GetCapsAsync(Guid unitGuid, CancellationToken cancellationToken)
        {
            return await m_worker.ExecuteAsync(() => m_ext.GetCaps(unitGuid, cancellationToken));
        }

        public async Task ExtractCapsAsync(Guid unitGuid, String filePath = null)
        {
            // A null path selects the ExtractCaps overload that takes no path, which leaves the
            // output location to the wrapped extension.
            if (filePath == null)
            {
                await m_worker.ExecuteAsync(() => m_ext.ExtractCaps(unitGuid));
                return;
            }

            await m_worker.ExecuteAsync(() => m_ext.ExtractCaps(unitGuid, filePath));
        }

        public async Task<ExtensionWrapper.ExtensionWrapperResult> SetConfigAsync(SetConfigParams newConfig, CancellationToken cancellationToken, int waitTime = -1)
        {
            // -1 is a sentinel meaning that no wait time was given. For example, waitTime 5000
            // calls the three-argument SetConfig, while the default -1 calls the two-argument
            // overload.
            if (waitTime != -1)
            {
                return await m_worker.ExecuteAsync(() => m_ext.SetConfig(newConfig, cancellationToken, waitTime));
            }

            return await m_worker.ExecuteAsync(() => m_ext.SetConfig(newConfig, cancellationToken));
        }

        public async Task<ExtensionWrapper.ExtensionWrapperResult> StartRtspStreamAsync(Guid streamGuid, ExtensionInterop.NetworkConnection networkConnection, CancellationToken cancellationToken)
        {
            return await m_worker.ExecuteAsync(() => m_ext.StartRtspStream(streamGuid, networkConnection, cancellationToken));
        }

        public async Task StopRtspStreamAsync(Guid streamGuid, CancellationToken cancellationToken)
        {
            await m_worker.ExecuteAsync(() => m_ext.StopRtspStream(streamGuid, cancellationToken));
        }

        public async Task ConvertAndSendCommandAsync(Command command)
        {
            await m_worker.ExecuteAsync(() => m_ext.ConvertAndSendCommand(command));
        }

        public async Task<SetEncryptionResponse> SetEncryptionAsync(Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.EntityCaps unitCaps, ExtensionWrapper.EncryptionType encryptionType, CancellationToken cancellationToken)
        {
            // This yields first, so the caller gets a pending task back before the synchronous cap
            // inspection below runs.
            await Task.Yield();

            var setEncryptionResponse = new SetEncryptionResponse();

            var videoEncoderCaps = unitCaps?.GetSubEntityCapsList(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.EntityType.VideoEncoder);
            // A null unitCaps also ends up here through the null-conditional call. An empty list
            // is different: it skips the loop, but the wait and the caps refresh still run.
            if (videoEncoderCaps == null)
            {
                setEncryptionResponse.ErrorMessage = "No video encoder capabilities";
                return setEncryptionResponse;
            }

            foreach (var encoderCaps in videoEncoderCaps)
            {
                Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.SetConfigParams newConfigAbsolute = new Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.SetConfigParams
                {
                    EntityGuid = encoderCaps.Guid
                };

                // The encryption type is sent as the decimal text of its enum value. For example,
                // a member with value 2 becomes "2". The reset flag goes in the same request, so
                // both settings are applied together.
                newConfigAbsolute.Params.Add(new Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.ParamValuePairResponse(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.EncoderEncryption, ((int)encryptionType).ToString()));
                newConfigAbsolute.Params.Add(new Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.ParamValuePairResponse(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.EncoderReset, true));
                var result = await SetConfigAsync(newConfigAbsolute, cancellationToken);
                // The first encoder that fails stops the loop and returns its error message.
                // Encoders already configured keep their new settings, and UnitCaps stays null in
                // the response.
                if (!result.Succeeded)
                {
                    setEncryptionResponse.ErrorMessage = $"Could not apply network settings to encoder {encoderCaps.Number} ({encoderCaps.Guid}): {result.GetDetails()}";
                    return setEncryptionResponse;
                }
            }

            // This blocks the current thread for up to 2000 ms. It returns sooner if the token is
            // cancelled, and it gives the unit time before its capabilities are read again.
            cancellationToken.WaitHandle.WaitOne(2000);

            // The capabilities are fetched again so the caller gets the unit state after the
            // change rather than the caps it passed in.
            var getCapsResult = await GetCapsAsync(unitCaps.Guid, cancellationToken);

            setEncryptionResponse.UnitCaps = getCapsResult.UnitCaps;

            return setEncryptionResponse;
        }

        public async Task UpdateEncryptionMasterKeyAsync(Guid streamGuid, string masterKey, uint masterKeyId)
        {
            await m_worker.ExecuteAsync(() => m_ext.UpdateEncryptionMasterKey(streamGuid, masterKey, masterKeyId));
        }

        /// <summary>
        /// This is a synchronous call on the wrapped extension and does not go through the worker.
        /// </summary>
        public string GetBaseRegistry()
        {
            return m_ext.GetBaseRegistry();
        }
    }
}
