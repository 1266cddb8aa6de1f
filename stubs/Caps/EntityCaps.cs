// Stand-in for the unit-driver XML interface: capabilities, parameters, SetConfig, commands and unit config.
// EntityCaps serialises to <SubEntities><Type/><Guid/><Params Param="" Value=""/>...</SubEntities>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface
{
    public class ParamValuePair
    {
        public ParamValuePair() { }

        public ParamValuePair(ParameterType param, object value)
        {
            Param = param;
            Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is bool b)
                Value = b ? "true" : "false";
        }

        [XmlAttribute]
        public ParameterType Param { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        public bool TryGetIntValue(out int value) => int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        public bool TryGetBoolValue(out bool value) => bool.TryParse(Value, out value);

        public bool TryGetDoubleValue(out double value) => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public class ParamValuePairResponse : ParamValuePair
    {
        public ParamValuePairResponse() { }

        public ParamValuePairResponse(ParameterType param, object value) : base(param, value) { }
    }

    public class Parameter : ParamValuePair
    {
        public Parameter() { }

        public Parameter(ParameterType param, object value) : base(param, value) { }
    }

    public class ParamList : List<Parameter>
    {
        public Parameter this[ParameterType type] => this.FirstOrDefault(p => p.Param == type);

        public bool Contains(ParameterType type) => this[type] != null;

        public Parameter GetPairOfType(ParameterType type) => this[type];

        public void Set(ParameterType type, object value)
        {
            RemoveAll(p => p.Param == type);
            Add(new Parameter(type, value));
        }

        public bool TryGetValue(ParameterType type, out Parameter value)
        {
            value = this[type];
            return value != null;
        }

        /// <summary>Reads the parameter's value converted to <typeparamref name="T"/>.</summary>
        public bool TryGetValue<T>(ParameterType type, out T value)
        {
            value = default(T);
            var parameter = this[type];
            if (parameter?.Value == null)
                return false;
            try
            {
                value = typeof(T) == typeof(bool) ? (T)(object)bool.Parse(parameter.Value)
                    : (T)Convert.ChangeType(parameter.Value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    [XmlType("SubEntities")]
    [XmlRoot("EntityCaps")]
    public class EntityCaps
    {
        public EntityType Type { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }

        [XmlElement("Params")]
        public ParamList Params { get; set; } = new ParamList();

        [XmlElement("SubEntities")]
        public List<EntityCaps> SubEntities { get; set; } = new List<EntityCaps>();

        /// <summary>All the entities of this type below this one, depth first.</summary>
        public List<EntityCaps> GetSubEntityCapsList(EntityType type)
        {
            var list = new List<EntityCaps>();
            foreach (var sub in SubEntities)
            {
                if (sub.Type == type)
                    list.Add(sub);
                list.AddRange(sub.GetSubEntityCapsList(type));
            }
            return list;
        }

        public EntityCaps GetSubEntityCaps(EntityType type) => GetSubEntityCapsList(type).FirstOrDefault();

        public EntityCaps GetSubEntityCapsFromGuid(Guid guid) => Guid == guid ? this : SubEntities.Select(s => s.GetSubEntityCapsFromGuid(guid)).FirstOrDefault(c => c != null);

        public IEnumerable<EntityCaps> SelfAndDescendants() => new[] { this }.Concat(SubEntities.SelectMany(s => s.SelfAndDescendants()));

        public EntityCaps Clone()
        {
            var serializer = new XmlSerializer(typeof(EntityCaps));
            using (var writer = new System.IO.StringWriter())
            {
                serializer.Serialize(writer, this);
                using (var reader = new System.IO.StringReader(writer.ToString()))
                    return (EntityCaps)serializer.Deserialize(reader);
            }
        }

        /// <summary>Values that the extension keeps for itself and does not show as capabilities.</summary>
        [XmlElement("InternalParams")]
        public ParamList InternalParams { get; set; } = new ParamList();

        /// <summary>The entity of this type below this one that has this number.</summary>
        public EntityCaps GetSubEntityCaps(EntityType type, int number) => GetSubEntityCapsList(type).FirstOrDefault(c => c.Number == number);
    }

    public class SetConfigParams
    {
        public Guid EntityGuid { get; set; }
        public List<ParamValuePair> Params { get; } = new List<ParamValuePair>();
    }

    public class Command
    {
        public Guid EntityGuid { get; set; }
        public CommandType CommandType { get; set; }
        public List<ParamValuePair> Params { get; set; } = new List<ParamValuePair>();
    }

    public class UnitConfig
    {
        public string IPAddress { get; set; }
        public string HttpPort { get; set; }
        public string HttpsPort { get; set; }
        public bool UseHttps { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
