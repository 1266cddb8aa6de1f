// Stand-in for the extension's RTSP client: it runs an RTSP session with the simulated unit and writes the
// session's telnet trace lines (responses, SDP, state changes, teardown).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExtensionInterop;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.Utils.Telnet;

namespace ExtensionWrapper
{
    public partial class ExtensionWrapperBase
    {
        private const string RtspLocation = "TRtspSession";

        private readonly Dictionary<Guid, RtspClientSession> m_rtspSessions = new Dictionary<Guid, RtspClientSession>();

        private class RtspClientSession
        {
            public SimulatedUnit Unit;
            public string Uri;
            public string SessionId;
            public int State;
            public int CSeq;
        }

        /// <summary>OPTIONS, DESCRIBE, SETUP and PLAY; each answered request moves the session to its next state.</summary>
        public ExtensionWrapperResult StartRtspStream(Guid streamGuid, NetworkConnection networkConnection, CancellationToken cancellationToken)
        {
            var unit = GetUnitOfEntity(streamGuid);
            if (unit == null)
                return new ExtensionWrapperResult(false, $"No added unit has the stream {streamGuid}.");
            var session = new RtspClientSession { Unit = unit, Uri = $"rtsp://{unit.IPAddress}:{unit.Description.RtspPort}/stream/{streamGuid}" };
            lock (m_rtspSessions)
                m_rtspSessions[streamGuid] = session;
            foreach (string method in new[] { "OPTIONS", "DESCRIBE", "SETUP", "PLAY" })
            {
                cancellationToken.ThrowIfCancellationRequested();
                string headers = method == "DESCRIBE" ? "Accept: application/sdp\r\n" : method == "SETUP" ? $"Transport: {TransportOf(networkConnection)}\r\n" : "";
                var response = SendRtsp(session, method, headers, out int status);
                if (status != 200)
                    return new ExtensionWrapperResult(false, $"{method} {session.Uri} was answered {status}.");
                if (method == "DESCRIBE")
                    Trace(unit.Guid, RtspLocation, TraceLevel.Info70, $"SDP received from {session.Uri}:{Environment.NewLine}{response.Last()}");
                if (method == "SETUP")
                {
                    session.SessionId = response.First(l => l.StartsWith("Session:")).Substring(8).Split(';')[0].Trim();
                    ReceiveInterleaved(unit, session.SessionId, networkConnection);
                }
                ChangeState(session, session.State + 1);
            }
            return new ExtensionWrapperResult(true);
        }

        public void StopRtspStream(Guid streamGuid, CancellationToken cancellationToken)
        {
            RtspClientSession session;
            lock (m_rtspSessions)
            {
                if (!m_rtspSessions.TryGetValue(streamGuid, out session))
                    return;
                m_rtspSessions.Remove(streamGuid);
            }
            if (session.SessionId != null)
            {
                Trace(session.Unit.Guid, RtspLocation, TraceLevel.Info70, $"Teardown sent to {session.Uri}");
                SendRtsp(session, "TEARDOWN", "", out _);
            }
            if (session.State != 0)
                ChangeState(session, 0);
        }

        /// <summary>The request's answer: its status, then its lines (status line and headers), then its body.</summary>
        private string[] SendRtsp(RtspClientSession session, string method, string headers, out int status)
        {
            string request = $"{method} {session.Uri} RTSP/1.0\r\nCSeq: {++session.CSeq}\r\n"
                + (session.SessionId == null ? "" : $"Session: {session.SessionId}\r\n") + headers + "\r\n";
            Trace(session.Unit.Guid, RtspLocation, TraceLevel.FineDebug, $"SendMessage(req={method} cseq={session.CSeq})");
            string answer = session.Unit.AnswerRtsp(request);
            int split = answer.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var lines = answer.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None).ToList();
            lines.Add(answer.Substring(split + 4));
            status = int.Parse(lines[0].Split(' ')[1]);
            Trace(session.Unit.Guid, RtspLocation, status == 200 ? TraceLevel.Debug : TraceLevel.Warning, $"OnReceiveMessage(req={method} resp={status})");
            return lines.ToArray();
        }

        private void ChangeState(RtspClientSession session, int state)
        {
            Trace(session.Unit.Guid, RtspLocation, TraceLevel.Info70, $"Old state {session.State}, New State {state}");
            session.State = state;
        }

        /// <summary>The SETUP transport: interleaved over the RTSP connection, or RTP to the receive port or group.</summary>
        private static string TransportOf(NetworkConnection connection)
        {
            var type = connection.ConnectionType;
            string profile = type.ToString().StartsWith("SECURE") ? "RTP/SAVP" : "RTP/AVP";
            if (type == ConnectionType.MULTICAST_UDP || type == ConnectionType.SECURE_RTSP_MULTICAST_UDP)
                return $"{profile};multicast;destination={connection.TxAddr};port={connection.RxPort}-{connection.RxPort + 1}";
            if (type == ConnectionType.UNICAST_UDP || type == ConnectionType.SECURE_RTSP_UNICAST_UDP)
                return $"{profile};unicast;client_port={connection.RxPort}-{connection.RxPort + 1}";
            return $"{profile}/TCP;unicast;interleaved=0-1";
        }
    }
}
