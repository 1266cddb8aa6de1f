// Stand-in for the host's telnet trace recorder: it records, in-process, the trace lines that the extension
// stand-in writes, filtered by level and code location.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Genetec.UnitCertificationTool.Utils.Telnet
{
    [Flags]
    public enum TraceLevel
    {
        FineDebug = 1,
        Debug = 2,
        Info70 = 4,
        Info90 = 8,
        Warning = 16,
        Error = 32
    }

    public class TraceSettings
    {
        public string[] CodeLocations { get; set; } = new string[0];
        public TraceLevel TraceFilterLevel { get; set; } = TraceLevel.Info70;
    }

    public class TelnetTraceRecorder
    {
        private static readonly List<TelnetTraceRecorder> s_recording = new List<TelnetTraceRecorder>();
        private readonly List<string> m_lines = new List<string>();
        private readonly List<string> m_fullLines = new List<string>();
        private readonly string[] m_codeLocations;

        public TelnetTraceRecorder(TraceSettings settings)
        {
            m_codeLocations = settings.CodeLocations ?? new string[0];
            // The filter level and every level above it.
            TraceLevel = (TraceLevel)~((int)settings.TraceFilterLevel - 1) & (TraceLevel)63;
        }

        public TraceLevel TraceLevel { get; set; }

        public Guid UnitGuid { get; set; }

        /// <summary>Writes one trace line, as the extension does, to every recorder that is started.</summary>
        public static void Write(Guid unitGuid, string codeLocation, TraceLevel level, string message)
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {codeLocation}: {message}";
            lock (s_recording)
            {
                foreach (var recorder in s_recording)
                    recorder.Record(unitGuid, codeLocation, level, line);
            }
        }

        private void Record(Guid unitGuid, string codeLocation, TraceLevel level, string line)
        {
            if (UnitGuid != Guid.Empty && unitGuid != Guid.Empty && unitGuid != UnitGuid)
                return;
            m_fullLines.Add(line);
            if ((level & (TraceLevel | TraceLevel.Error)) != 0
                && (m_codeLocations.Length == 0 || m_codeLocations.Contains(codeLocation)))
                m_lines.Add(line);
        }

        public Task Start()
        {
            lock (s_recording)
            {
                if (!s_recording.Contains(this))
                    s_recording.Add(this);
            }
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            lock (s_recording)
                s_recording.Remove(this);
            return Task.CompletedTask;
        }

        /// <summary>The recorded lines that pass the level and code location filters.</summary>
        public Task<string> GetTrace()
        {
            lock (s_recording)
                return Task.FromResult(string.Join(Environment.NewLine, m_lines));
        }

        /// <summary>Every recorded line of the unit.</summary>
        public Task<string> GetFullTrace()
        {
            lock (s_recording)
                return Task.FromResult(string.Join(Environment.NewLine, m_fullLines));
        }

        public Task ClearBuffer()
        {
            lock (s_recording)
            {
                m_lines.Clear();
                m_fullLines.Clear();
            }
            return Task.CompletedTask;
        }
    }
}
