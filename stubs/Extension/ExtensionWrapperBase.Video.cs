// Stand-in for the extension's video part: the streams' SRTP master keys that it hands to the unit, and the
// packets of interleaved RTSP sessions that it passes on to the local receiver.
using System;
using System.Linq;
using System.Net;
using ExtensionInterop;
using Genetec.Media.Graph;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.Utils.Telnet;

namespace ExtensionWrapper
{
    public partial class ExtensionWrapperBase
    {
        /// <summary>The unit encrypts the stream with this key (hexadecimal) from now on.</summary>
        public void UpdateEncryptionMasterKey(Guid streamGuid, string masterKey, uint masterKeyId)
        {
            var unit = GetUnitOfEntity(streamGuid);
            if (unit == null)
                return;
            var key = Enumerable.Range(0, masterKey.Length / 2).Select(i => Convert.ToByte(masterKey.Substring(2 * i, 2), 16)).ToArray();
            unit.SetMasterKey(streamGuid, key, masterKeyId);
            Trace(unit.Guid, RtspLocation, TraceLevel.Info70, $"Master key of stream {streamGuid} updated (Mki {masterKeyId})");
        }

        /// <summary>Over TCP, HTTP or HTTPS the packets come back on the RTSP connection; they go on to the receive port.</summary>
        private static void ReceiveInterleaved(SimulatedUnit unit, string sessionId, NetworkConnection connection)
        {
            var local = new IPEndPoint(IPAddress.Loopback, connection.RxPort);
            unit.SetInterleavedReceiver(sessionId, packet => GenetecUnitCertificationGraph.Deliver(local, packet));
        }
    }
}
