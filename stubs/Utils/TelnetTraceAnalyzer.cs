// Stand-in for the host's telnet trace analyzer base: the recorded trace, one entry per line.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Genetec.UnitCertificationTool.Utils
{
    public class TelnetTraceAnalyzer
    {
        protected List<string> m_traces;

        public TelnetTraceAnalyzer(string traces)
        {
            m_traces = (traces ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
