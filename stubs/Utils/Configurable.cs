// Stand-in for the host's configurable parameters: one XML file of <Parameter Name="..." Value="..."/>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Genetec.UnitCertificationTool.Utils.Configurable
{
    public interface IImmutableConfigurableParameters
    {
        string GetString(string name);
        int GetInt(string name);
        bool GetBoolean(string name);
        double GetDouble(string name);
        string GetStringOrThrowIfEmpty(string name);
    }

    public class ConfigurableParameterException : Exception
    {
        public ConfigurableParameterException(string message) : base(message) { }
    }

    public class ConfigurableParameters : IImmutableConfigurableParameters
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string FilePath { get; private set; }

        public static ConfigurableParameters Load(string filePath)
        {
            var parameters = new ConfigurableParameters { FilePath = System.IO.Path.GetFullPath(filePath) };
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(filePath);
            foreach (XmlElement element in doc.SelectNodes("//Parameter"))
                parameters.Set(element.GetAttribute("Name"), element.GetAttribute("Value"));
            return parameters;
        }

        public void Set(string name, string value) => m_values[name] = value;

        public string GetString(string name)
        {
            if (!m_values.TryGetValue(name, out var value))
                throw new ConfigurableParameterException($"Configurable parameter '{name}' is not defined.");
            return value;
        }

        public string GetStringOrThrowIfEmpty(string name)
        {
            var value = GetString(name);
            if (string.IsNullOrWhiteSpace(value))
                throw new ConfigurableParameterException($"Configurable parameter '{name}' is empty.");
            return value;
        }

        public int GetInt(string name) => int.Parse(GetString(name), CultureInfo.InvariantCulture);

        public bool GetBoolean(string name) => bool.Parse(GetString(name));

        public double GetDouble(string name) => double.Parse(GetString(name), CultureInfo.InvariantCulture);
    }

    public static class GlobalConfigurableParameters
    {
        private static IImmutableConfigurableParameters s_instance;

        public static IImmutableConfigurableParameters GetInstance() => s_instance;

        public static void SetInstance(IImmutableConfigurableParameters parameters) => s_instance = parameters;
    }
}
