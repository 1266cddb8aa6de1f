// Stand-in for the host's utilities: helpers, date formatting, extension events and the capabilities validator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.Archiver.Common.Enums;
using Genetec.Simulation;

namespace Genetec.UnitCertificationTool.Utils
{
    public static class Helpers
    {
        public static string GetExecutablePath() => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Sorts "WxH" resolutions by size (pixel count, then width), smallest first.</summary>
        public static List<string> OrderResolutions(IEnumerable<string> resolutions)
        {
            return resolutions.Select(r => new { Text = r, Size = ParseResolution(r) })
                .OrderBy(r => r.Size.Item1 * (long)r.Size.Item2).ThenBy(r => r.Size.Item1).ThenBy(r => r.Text, StringComparer.Ordinal)
                .Select(r => r.Text).ToList();
        }

        private static Tuple<int, int> ParseResolution(string resolution)
        {
            var parts = resolution.ToLowerInvariant().Split('x');
            if (parts.Length == 2 && int.TryParse(parts[0], out int width) && int.TryParse(parts[1], out int height))
                return Tuple.Create(width, height);
            return Tuple.Create(0, 0);
        }

        /// <summary>True for an IPv6 address or a dotted IPv4 address of four parts.</summary>
        public static bool ValidateIpAddress(string ipAddress)
        {
            return System.Net.IPAddress.TryParse(ipAddress, out var address)
                && (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ipAddress.Split('.').Length == 4);
        }
        /// <summary>The message (if any), then the exception's type, message and, when asked, stack trace, inner ones too.</summary>
        public static string GetPrettyPrintedException(this Exception exception, string message = null, bool withStackTrace = false)
        {
            var lines = new List<string>();
            if (message != null)
                lines.Add(message);
            for (var e = exception; e != null; e = e.InnerException)
            {
                lines.Add($"{e.GetType().Name}: {e.Message}");
                if (withStackTrace && e.StackTrace != null)
                    lines.Add(e.StackTrace);
            }
            return string.Join(Environment.NewLine, lines);
        }

        public static string Truncate(this string value, int maxLength) => value.Length <= maxLength ? value : value.Substring(0, maxLength);

        public static string ByteArrayToHexadecimalString(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));
    }

    public static class DateTimeExtensions
    {
        public static string ToFileFriendly(this DateTime dateTime) => dateTime.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);

        public static string ToFileFriendlyWithMs(this DateTime dateTime) => dateTime.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
    }

    public class HttpClientException : Exception
    {
        public HttpClientException(string description, string details) : base(description + details)
        {
            Description = description;
            Details = details;
        }

        public string Description { get; }
        public string Details { get; }
    }

    public class InvalidCapability
    {
        public InvalidCapability(string parameter, string extensionValue, string unitValue)
        {
            Parameter = parameter;
            ExtensionValue = extensionValue;
            UnitValue = unitValue;
        }

        public string Parameter { get; }
        public string ExtensionValue { get; }
        public string UnitValue { get; }

        public override string ToString() => $"{Parameter}: extension reports '{ExtensionValue ?? "(none)"}', unit reports '{UnitValue ?? "(none)"}'";
    }

    /// <summary>Compares the capabilities that the extension reports with those that the unit itself reports.</summary>
    public class CapsValidator
    {
        private readonly UnitConfig m_unitConfig;
        private EntityCaps m_unitOwnCaps;

        public CapsValidator(UnitConfig unitConfig)
        {
            m_unitConfig = unitConfig;
        }

        /// <summary>Reads the unit's own capabilities from the unit.</summary>
        public Task Initialize()
        {
            string port = m_unitConfig.UseHttps ? m_unitConfig.HttpsPort : m_unitConfig.HttpPort;
            var unit = SimulatedUnit.Find(m_unitConfig.IPAddress, port);
            if (unit == null)
                throw new HttpClientException("Could not read the unit's capabilities. ", $"No answer from {m_unitConfig.IPAddress}:{port}.");
            m_unitOwnCaps = unit.GetCaps();
            return Task.CompletedTask;
        }

        /// <summary>Lists, per entity, each capability that differs; true when none does.</summary>
        public bool ValidateEntityCaps(EntityCaps extensionCaps, Dictionary<EntityCaps, List<InvalidCapability>> invalidCapabilities)
        {
            foreach (var entity in extensionCaps.SelfAndDescendants())
            {
                var invalid = new List<InvalidCapability>();
                var unitEntity = m_unitOwnCaps?.GetSubEntityCapsFromGuid(entity.Guid);
                if (unitEntity == null)
                {
                    invalid.Add(new InvalidCapability("Entity " + entity.Guid, "present", null));
                }
                else
                {
                    foreach (var type in entity.Params.Select(p => p.Param).Union(unitEntity.Params.Select(p => p.Param)))
                    {
                        string extensionValue = entity.Params[type]?.Value, unitValue = unitEntity.Params[type]?.Value;
                        if (extensionValue != unitValue)
                            invalid.Add(new InvalidCapability(type.ToString(), extensionValue, unitValue));
                    }
                }
                if (invalid.Any())
                    invalidCapabilities[entity] = invalid;
            }
            return invalidCapabilities.Count == 0;
        }
    }

    public class ExtensionEvent
    {
        public ExtensionEvent(OmnicastEvent type, Guid guid)
        {
            Type = type;
            Guid = guid;
        }

        public OmnicastEvent Type { get; }
        public Guid Guid { get; }
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
    }
}

namespace Genetec.Archiver.Common.Enums
{
    public enum OmnicastEvent { PeopleCounting, PeopleCountAlarm, CameraTimeOutOfSync, CameraTimeInSync }
}
