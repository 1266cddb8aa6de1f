/*
 * Reads motion-detection behaviour out of the telnet trace lines in the inherited m_traces by
 * matching each line against fixed regular expressions. ValidateAddMotionZones finds the last
 * batch of Set/Disable Motion Zone lines and cuts m_traces down to start there. It then follows
 * each configuration request by its sequence number from Queued to Sent to Replied, using three
 * Check helpers that share its dictionary. Because the cut replaces m_traces, any later call to
 * CountMotionDetectionData or GetAverageMotionDetectionData sees only the trimmed traces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Genetec.UnitCertificationTool.Utils;

namespace ExtensionTests.MotionDetection
{
    public class MotionDetectionTelnetTraceAnalyzer : TelnetTraceAnalyzer
    {
        public MotionDetectionTelnetTraceAnalyzer(string traces) : base(traces) { }

        /// <summary>
        /// Succeeds only when every tracked request got a reply and at least
        /// nMotionZonesEnabledCount Set lines appear from the last batch onward. errorMessage
        /// describes the first check that failed, and nMotionZonesCount must be non-zero because it
        /// is used as a divisor.
        /// </summary>
        public virtual bool ValidateAddMotionZones(int nMotionZonesCount, int nMotionZonesEnabledCount, out string errorMessage)
        {
            errorMessage = string.Empty;

            //Spying the traces

            int nTotalMotionZonesEnabledCount = 0;

            Dictionary<int, RequestState> extensionRequests = new Dictionary<int, RequestState>();

            List<int> nMotionZoneIndexes = Enumerable.Range(0, m_traces.Count).Where(i => RegexSetMotionZone.Match(m_traces[i]).Success).ToList();
            int nTotalRequestsCount = nMotionZoneIndexes.Count;

            if (nTotalRequestsCount == 0)
            {
                errorMessage = "No set/disable motion zones requests";
                return false;
            }

            // Requests are expected in whole batches of one line per zone. For example, 8 lines
            // for 4 zones make two batches, while 6 lines fail.
            if (nTotalRequestsCount % nMotionZonesCount != 0)
            {
                errorMessage = "The set/disable motion zones requests count (" + nTotalRequestsCount + ") is not a multiple of the number of motion zones (" + nMotionZonesCount + ")";
                return false;
            }

            // With 8 matches and 4 zones, this skips to the fifth match, the first line of the
            // last batch, and drops the earlier traces for good.
            m_traces = m_traces.Skip(nMotionZoneIndexes[nTotalRequestsCount - nMotionZonesCount]).ToList();
            
            for (int i = 0; i >= 0 && i < m_traces.Count; ++i)
            {
                Match setMotionZoneMatcher = RegexSetMotionZone.Match(m_traces[i]);
                if (setMotionZoneMatcher.Success) // New Set/Disable Motion Zone Request
                {
                    if (setMotionZoneMatcher.Groups[1].Value.Equals("Set")) // '(Set|Disable)' matches in first group
                    {
                        // Disable lines are still requests, but they do not count toward enabled
                        // zones.
                        ++nTotalMotionZonesEnabledCount;
                    }
                    // Searches from this line onward for the next Set Config Request and records
                    // its transaction id as Queued. Zone lines with no request between them map to
                    // the same id.
                    CheckForQueuedState(i, extensionRequests);
                }
                else if (!CheckForSentState(i, extensionRequests))
                {
                    CheckForRepliedState(i, extensionRequests);
                }
            }

            // If no request was queued at all, both counts are 0 and this check passes.
            int nRepliedRequestsCount = extensionRequests.Count(l => l.Value == RequestState.Replied);
            if (nRepliedRequestsCount != extensionRequests.Count())
            {
                errorMessage = "Only " + nRepliedRequestsCount + "/" + extensionRequests.Count() + " motion detection requests to the extension have succeeded";
                return false;
            }

            // Having more Set lines than expected is accepted.
            if(nTotalMotionZonesEnabledCount < nMotionZonesEnabledCount)
            {
                errorMessage = "Only " + nTotalMotionZonesEnabledCount + "/" + nMotionZonesEnabledCount + " motions zones have been enabled";
                return false;
            }

            return true;
        }
 
        /// <summary>
        /// i is the start index for the search in m_traces. The return value tells whether a
        /// request line was found, and the validation does not use it.
        /// </summary>
        protected bool CheckForQueuedState(int i, Dictionary<int, RequestState> extensionRequests)
        {
            int queuedRequestIndex = m_traces.FindIndex(i, l => RegexSetConfigRequest.Match(l).Success); //Returns -1 if not found

            if(queuedRequestIndex != -1)
            {
                int currentRequestSequenceNumber = int.Parse(RegexSetConfigRequest.Match(m_traces[queuedRequestIndex]).Groups[1].Value);
                extensionRequests[currentRequestSequenceNumber] = RequestState.Queued;
                return true;
            }

            return false;
        }

        protected bool CheckForSentState(int i, Dictionary<int, RequestState> extensionRequests)
        {
            Match sentMessageMatcher = RegexSendingMessage.Match(m_traces[i]);
            if (sentMessageMatcher.Success)
            {
                int sentSequenceNumber = int.Parse(sentMessageMatcher.Groups[1].Value);
                if (extensionRequests.Keys.Contains(sentSequenceNumber))
                {
                    extensionRequests[sentSequenceNumber] = RequestState.Sent;
                }

                return true;
            }
            
            return false;
        }

        protected bool CheckForRepliedState(int i, Dictionary<int, RequestState> extensionRequests)
        {
            Match receivedMessageMatcher = RegexReceivedMessage.Match(m_traces[i]);
            if (receivedMessageMatcher.Success)
            {
                int receivedSequenceNumber = int.Parse(receivedMessageMatcher.Groups[1].Value);
                if (extensionRequests.Keys.Contains(receivedSequenceNumber))
                {
                    extensionRequests[receivedSequenceNumber] = RequestState.Replied;
                }

                return true;
            }

            return false;
        }

        public int CountMotionDetectionData()
        {
            return m_traces.Count(line => RegexReceivingMotionData.Match(line).Success);
        }

        /// <summary>
        /// Sums the MotionLevel values per zone number, then divides by that zone's line count
        /// using integer division. For example, levels 10 and 15 for zone 2 give 12.
        /// </summary>
        public Dictionary<int, int> GetAverageMotionDetectionData()
        {
            Dictionary<int, int> motionData = new Dictionary<int, int>();
            Dictionary<int, int> motionDataCount = new Dictionary<int, int>();

            foreach (string line in m_traces)
            {
                Match receivedMotionDataMatcher = RegexReceivingMotionData.Match(line);
                if (receivedMotionDataMatcher.Success)
                {
                    int nOmnicastMotionZone = int.Parse(receivedMotionDataMatcher.Groups[1].Value);

                    if (!motionData.ContainsKey(nOmnicastMotionZone))
                    {
                        motionData[nOmnicastMotionZone] = int.Parse(receivedMotionDataMatcher.Groups[2].Value);
                        motionDataCount[nOmnicastMotionZone] = 1;
                    }
                    else
                    {
                        motionData[nOmnicastMotionZone] += int.Parse(receivedMotionDataMatcher.Groups[2].Value);
                        ++motionDataCount[nOmnicastMotionZone];
                    }
                }
            }

            foreach (var kvp in motionDataCount)
            {
                motionData[kvp.Key] /= kvp.Value;
            }

            return motionData;
        }

        /// <summary>
        /// The patterns are not anchored, so they match anywhere in a line, and the trailing lazy
        /// .*? adds nothing to a match. The captured groups are: Set or Disable and the zone; the
        /// transaction id; the seq number in replies and in sends; and the zone and motion level.
        /// </summary>
        protected static readonly Regex RegexSetMotionZone = new Regex(@"Debug5:\t(Set|Disable) Motion Zone (\d+).*?");
        protected static readonly Regex RegexSetConfigRequest = new Regex(@"Debug5:\tSend Set Config Request \(transaction id : (\d+).*?");
        protected static readonly Regex RegexReceivedMessage = new Regex(@"Info:\tReceived Success message \(seq:(\d+).*?");
        protected static readonly Regex RegexSendingMessage = new Regex(@"Info:\tSending TCP message \[class.*\(seq: (\d+).*?");
        protected static readonly Regex RegexReceivingMotionData = new Regex(@"Debug5:\t[A-Za-z0-9]+::OnMotionData, nOmnicastMotionZone\((\d+)\), MotionLevel \((\d+)\)");

        /// <summary>
        /// Tracks how far a request has got through the traces; only Replied counts as success in
        /// ValidateAddMotionZones.
        /// </summary>
        public enum RequestState
        {
            Queued,
            Sent,
            Replied
        }
    }
}
