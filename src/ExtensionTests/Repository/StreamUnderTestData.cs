using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;

using XmlInterface = Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using System;
using System.Security.Cryptography.X509Certificates;

namespace ExtensionTests.Repository
{
	/// <summary>
	/// A null implementation of a repository of stream data.
	/// </summary>
	internal sealed class StreamUnderTestData : IStreamUnderTestData
	{
		public ExtensionInterop.ConnectionType ConnectionType {
			get; set;
		}
		/// <summary>
		/// Get the connection type string given the connection type.
		/// </summary>
		/// <returns></returns>
		public string ConnectionTypeString()
		{
			// Nothing is cached, so the string always follows the current ConnectionType.
			return Streaming.StreamingHelpers.ConnectionTypeToString(ConnectionType);
		}

		public X509Certificate2 EncryptionCertificate {
			get; set;
		}

		/// <summary>
		/// Tell if the connection type is multi-cast based.
		/// </summary>
		public bool IsMulticastConnectionType()
		{
		    // Only these two connection types count as multicast. Any other value returns false.
		    return ConnectionType == ExtensionInterop.ConnectionType.MULTICAST_UDP
		           || ConnectionType ==  ExtensionInterop.ConnectionType.SECURE_RTSP_MULTICAST_UDP;
		}

		public string MulticastAddress {
			get; set;
		}

		/// <summary>
		/// The UDP media port
		/// </summary>
		public ushort Port {
			// ushort limits the port to 0..65535.
			get; set;
		}

		public string RawSdp {
			get; set;
		}

		/// <summary>
		/// The Device Integration unit driver's proxy we are using to create a fake unit.  The
		/// proxy (and it's capabilities) embodies the unit under test (its video capabilities) and
		/// its requested streams and video formats.  This is a direct pointer to the proxy, referred
		/// to elsewhere as `m_unitCaps`.
		/// </summary>
		public XmlInterface.EntityCaps StreamCapabilities {
			get; set;
		}

		/// <summary>
		/// How long -in wall clock time - will the capture take?
		/// </summary>
		/// <value>The streaming duration.</value>
		/// <seealso cref="StreamingDurationMilliseconds"/>
		public TimeSpan StreamingDuration {
			get; set;
		}

		/// <summary>
		/// The streaming duration in milliseconds.
		/// </summary>
		public int StreamingDurationMilliseconds {
			// This value is stored apart from StreamingDuration. Nothing here keeps the two in
			// step, so setting one leaves the other unchanged.
			get; set;
		}

		/// <summary>
		/// Gets or sets the stream information.
		/// </summary>
		/// <value>The stream information.</value>
		public StreamInformation StreamInformation {
			get; set;
		}

		/// <summary>
		/// The unit IP Address
		/// </summary>
		public string StreamIpAddress {
			get; set;
		}

		/// <summary>
		/// Gets or sets the RTSP stream URI.
		/// </summary>
		public Uri StreamUri {
			get; set;
		}

		/// <summary>
		/// Gets or sets a value indicating wheter encryption should be used or not for captures.
		/// </summary>
		/// <value><c>true</c> if encryption should be used for captures, <c>false</c> if not.</value>
		public bool UseEncryption {
			get; set;
		}
	}
}
