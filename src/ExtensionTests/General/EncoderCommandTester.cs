/*
 * Sends every encoder command an extension reports for one encoder and turns the outcome into a
 * test result. A null command list is a failure and an empty list means not supported. Otherwise
 * the commands are sent one at a time, in the order returned, until all succeed or one throws
 * OperationActionFailedException, which ends the run as failed.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces;
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces.EntityConfig;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

namespace ExtensionTests.General
{
    public class EncoderCommandTester
    {
        readonly IExtension m_extension;

        public EncoderCommandTester(IExtension extension)
        {
            Guard.ArgumentNotNull(extension, "extension");
            m_extension = extension;
        }

        public async Task<AbsTestResult> SendEncoderCommandsAsync(Guid encoderGuid)
        {
            var encoderCommands = await m_extension.GetEncoderCommandsAsync(encoderGuid);
            if (encoderCommands == null)
            {
                return new TestResult() { Status = ResultStatus.Failed };
            }
            if (!encoderCommands.Any())
            {
                return new TestResult() { Status = ResultStatus.NotSupported };
            }

            foreach (var encoderCommand in encoderCommands)
            {
                try
                {
                    await m_extension.SendEncoderCommandAsync(encoderGuid, encoderCommand);
                }
                catch (OperationActionFailedException)
                {
                    return new TestResult() { Status = ResultStatus.Failed };
                }
            }

            return new TestResult() { Status = ResultStatus.Success };
        }

    }
}
