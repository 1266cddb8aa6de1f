// Stand-in for the extension: the check that a configuration was applied.
using System;
using System.Threading;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace ExtensionWrapper
{
    public partial class ExtensionWrapperBase
    {
        /// <summary>Checks that the entity holds the value, and that the trace shows no error.</summary>
        public ExtensionWrapperResult ValidateConfig(Guid entityGuid, string trace, CancellationToken cancellationToken, string configName = null, string configValue = null)
        {
            var entity = GetUnitOfEntity(entityGuid)?.FindEntity(entityGuid);
            if (entity == null)
                return new ExtensionWrapperResult(false, $"No added unit has the entity {entityGuid}.");
            if ((trace ?? "").Contains("[Error]"))
                return new ExtensionWrapperResult(false, "The trace holds an error.");
            if (configName != null && Enum.TryParse(configName, out ParameterType type) && entity.Params[type]?.Value != configValue)
                return new ExtensionWrapperResult(false, $"{configName} is '{entity.Params[type]?.Value}', expected '{configValue}'.");
            return new ExtensionWrapperResult(true);
        }
    }
}
