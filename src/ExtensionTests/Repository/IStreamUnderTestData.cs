/*
 * Describes the connection settings of one stream under test: transport type, IP or multicast
 * address, port, URI, raw SDP text, optional encryption certificate, capabilities and decoded
 * stream information. Duration appears both as a TimeSpan and as milliseconds, and the interface
 * itself does not tie the two together.
 */
using ExtensionInterop;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
using System;
using System.Security.Cryptography.X509Certificates;

namespace ExtensionTests.Repository
{
    /// <summary>
    /// Interface representing the shared resources of a stream under test, which doesn't necessary have a codec associated.
    /// </summary>
    public interface IStreamUnderTestData
    {
        ConnectionType ConnectionType { get; set; }
        X509Certificate2 EncryptionCertificate { get; set; }
        string MulticastAddress { get; set; }
        ushort Port { get; set; }
        string RawSdp { get; set; }
        EntityCaps StreamCapabilities { get; set; }
        TimeSpan StreamingDuration { get; set; }
        int StreamingDurationMilliseconds { get; set; }
        StreamInformation StreamInformation { get; set; }
        string StreamIpAddress { get; set; }
        Uri StreamUri { get; set; }
        bool UseEncryption { get; set; }

        string ConnectionTypeString();
        bool IsMulticastConnectionType();
    }
}
