// Stand-in for the extension interop interfaces, the unit-driver entity manager, the async worker and the
// drivers' settings.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces.EntityConfig;

namespace Genetec.DeviceIntegration.Extensions.Interop.Interfaces
{
    public interface IExtension
    {
        Task<IEnumerable<EncoderCommand>> GetEncoderCommandsAsync(Guid encoder);
        Task<bool> SendEncoderCommandAsync(Guid entityGuid, EncoderCommand command);
    }

    public interface IEntityManager
    {
        Task<EntityConfiguration> GetEntityConfigAsync(Guid entityGuid);
        Task<bool> SendEncoderCommandAsync(Guid entityGuid, EncoderCommand command);
    }

    public class OperationActionFailedException : Exception
    {
        public OperationActionFailedException(string message) : base(message) { }
    }

    public static class Guard
    {
        public static void ArgumentNotNull(object argument, string name)
        {
            if (argument == null)
                throw new ArgumentNullException(name);
        }
    }
}

namespace Genetec.DeviceIntegration.Extensions.Interop.Interfaces.EntityConfig
{
    public class EncoderCommand
    {
        public string Name { get; set; }
    }

    public class EntityConfiguration
    {
        public List<EncoderCommand> EncoderCommands { get; } = new List<EncoderCommand>();
    }
}

namespace Genetec.Concurrency.Tasks
{
    /// <summary>Runs the extension's calls one at a time, off the caller's thread.</summary>
    public class AsyncWorker
    {
        private readonly SemaphoreSlim m_lock = new SemaphoreSlim(1);

        public string Name { get; }

        private AsyncWorker(string name)
        {
            Name = name;
        }

        public static AsyncWorker Create(string name) => new AsyncWorker(name);

        public Task ExecuteAsync(Action action) => ExecuteAsync(() => { action(); return true; });

        public async Task<T> ExecuteAsync<T>(Func<T> function)
        {
            await m_lock.WaitAsync();
            try
            {
                return await Task.Run(function);
            }
            finally
            {
                m_lock.Release();
            }
        }
    }
}

namespace Genetec.DeviceIntegration.Drivers.Common
{
    public static class DriversSettings
    {
        private static Dictionary<string, string> s_settings = new Dictionary<string, string>();

        public static void Initialize(Dictionary<string, string> settings) => s_settings = new Dictionary<string, string>(settings);

        public static bool GetBoolean(string name) => s_settings.TryGetValue(name, out var value) && bool.Parse(value);
    }
}
