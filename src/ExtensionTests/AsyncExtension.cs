/*
 * Implements the IExtension interface by passing every request to an injected IEntityManager.
 * Encoder commands are read from the entity's configuration, and sending a command is handed
 * straight to the manager.
 */
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces;
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces.EntityConfig;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ExtensionTests
{
    public class AsyncExtension: IExtension
    {
        private IEntityManager m_entityManager;

        public AsyncExtension(IEntityManager entityManager)
        {
            Guard.ArgumentNotNull(entityManager, nameof(entityManager));

            m_entityManager = entityManager;
        }

        public async Task<IEnumerable<EncoderCommand>> GetEncoderCommandsAsync(Guid encoder)
        {
            var config = await m_entityManager.GetEntityConfigAsync(encoder);
            // If there is no configuration, or its command list is null, this returns an empty
            // sequence instead of null, so callers can enumerate the result without checking.
            return config?.EncoderCommands ?? Enumerable.Empty<EncoderCommand>();
        }

        public Task<bool> SendEncoderCommandAsync(Guid entityGuid, EncoderCommand command)
        {
            return m_entityManager.SendEncoderCommandAsync(entityGuid, command);
        }
    }
}
