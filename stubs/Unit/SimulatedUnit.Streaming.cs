// Stand-in for a camera's RTSP server: it answers RTSP requests for the streams it has, with an SDP for each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace Genetec.Simulation
{
    public partial class UnitDescription
    {
        [XmlAttribute] public string RtspPort { get; set; } = "554";

        /// <summary>Streams that the unit lists in its capabilities but does not have: it answers 404 for them.</summary>
        [XmlElement("UnavailableStream")] public List<Guid> UnavailableStreams { get; set; } = new List<Guid>();
    }

    public partial class SimulatedUnit
    {
        private readonly Dictionary<string, Guid> m_rtspSessions = new Dictionary<string, Guid>();
        private int m_rtspSessionCount;

        /// <summary>Answers one RTSP request (request line, headers, empty line) with a response of the same form.</summary>
        public string AnswerRtsp(string request)
        {
            var lines = request.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var requestLine = lines[0].Split(' ');
            var headers = lines.Skip(1).TakeWhile(l => l.Length > 0).Select(l => l.Split(new[] { ':' }, 2))
                .ToDictionary(h => h[0].Trim(), h => h.Length > 1 ? h[1].Trim() : "", StringComparer.OrdinalIgnoreCase);
            string method = requestLine[0], uri = requestLine.Length > 1 ? requestLine[1] : "";
            headers.TryGetValue("Session", out string session);
            var stream = FindServedStream(uri);
            string answerHeaders = "", body = "";
            int status;
            lock (m_rtspSessions)
            {
                if (method == "OPTIONS")
                {
                    status = 200;
                    answerHeaders = "Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN\r\n";
                }
                else if (stream == null)
                {
                    status = 404;
                }
                else if (method == "DESCRIBE")
                {
                    status = 200;
                    body = BuildSdp(stream);
                    answerHeaders = $"Content-Type: application/sdp\r\nContent-Base: {uri}/\r\nContent-Length: {body.Length}\r\n";
                }
                else if (method == "SETUP")
                {
                    status = headers.TryGetValue("Transport", out string transport) ? 200 : 461;
                    if (status == 200)
                    {
                        session = (++m_rtspSessionCount).ToString("X8");
                        m_rtspSessions[session] = stream.Guid;
                        SetUpSender(session, stream, transport);
                        answerHeaders = $"Session: {session};timeout=60\r\nTransport: {transport}\r\n";
                    }
                }
                else if (method == "PLAY" || method == "TEARDOWN")
                {
                    status = session != null && m_rtspSessions.TryGetValue(session, out var guid) && guid == stream.Guid ? 200 : 454;
                    if (status == 200 && method == "TEARDOWN")
                    {
                        m_rtspSessions.Remove(session);
                        StopSending(session);
                    }
                    else if (status == 200)
                    {
                        answerHeaders = $"Session: {session}\r\nRange: npt=0.000-\r\n";
                        StartSending(session);
                    }
                }
                else
                {
                    // Any other method, GET_PARAMETER and SET_PARAMETER among them, gets 405 here,
                    // and the answer carries no Allow header, which RTSP requires with a 405.
                    status = 405;
                }
            }
            headers.TryGetValue("CSeq", out string cseq);
            return $"RTSP/1.0 {status} {ReasonPhrase(status)}\r\nCSeq: {cseq}\r\n{answerHeaders}\r\n{body}";
        }

        /// <summary>The stream that "rtsp://ip:port/stream/guid" names, when the unit has it.</summary>
        private EntityCaps FindServedStream(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || parsed.Host != IPAddress || parsed.Port.ToString() != Description.RtspPort)
                return null;
            var segments = parsed.AbsolutePath.Trim('/').Split('/');
            if (segments.Length != 2 || segments[0] != "stream" || !Guid.TryParse(segments[1], out var guid) || Description.UnavailableStreams.Contains(guid))
                return null;
            var entity = FindEntity(guid);
            return entity != null && (entity.Type == EntityType.MetadataStream || entity.Type == EntityType.VideoStream) ? entity : null;
        }

        private string BuildSdp(EntityCaps stream)
        {
            string media = stream.Type == EntityType.MetadataStream
                ? "m=application 0 RTP/AVP 107\r\na=rtpmap:107 vnd.onvif.metadata/90000\r\n"
                : VideoMedia(stream);
            return $"v=0\r\no=- {m_rtspSessionCount + 1} 1 IN IP4 {IPAddress}\r\ns={stream.Name}\r\nc=IN IP4 {IPAddress}\r\nt=0 0\r\na=control:*\r\n{media}a=control:*\r\n";
        }

        private static string ReasonPhrase(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 454: return "Session Not Found";
                // Every status without its own case gets "Unsupported Transport"; only 461 reaches
                // this case from AnswerRtsp.
                default: return "Unsupported Transport";
            }
        }
    }
}
