// Stand-in for the video unit firmware upgrade task and the engine that it hands the upgrade of one unit to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Genetec.VideoSurveillance.UnitDiscovery
{
    /// <summary>Upgrades one unit; reports each step (status, percentage) and log line through the callbacks.</summary>
    public interface IFWUEngine
    {
        bool UpgradeFirmware(IPAddress address, ushort port, string userName, string password, string licenseContent, string extensionConfigXml,
            string firmwareFilePath, bool allowDowngrade, bool reinstallSameVersion, Action<string, double> reportStatus, Action<string> log);
    }

    /// <summary>Runs an upgrade in the background through its engine, and raises Completed when it ends.</summary>
    public class VideoUnitFirmwareUpgrade : IDisposable
    {
        private readonly List<string> m_logs = new List<string>();
        private IFWUEngine m_engine;

        public event EventHandler StatusChanged;
        public event EventHandler Completed;

        public string Status { get; private set; } = "Idle";
        public double Progress { get; private set; }
        public bool Succeeded { get; private set; }

        public IEnumerable<string> Logs
        {
            get
            {
                lock (m_logs)
                    return m_logs.ToList();
            }
        }

        public void Initialize(IFWUEngine engine) => m_engine = engine;

        public void Upgrade(IPAddress address, ushort port, string userName, string password, string licenseContent, string extensionConfigXml,
            string firmwareFilePath, bool allowDowngrade, bool reinstallSameVersion)
        {
            Task.Run(() =>
            {
                try
                {
                    Succeeded = m_engine.UpgradeFirmware(address, port, userName, password, licenseContent, extensionConfigXml,
                        firmwareFilePath, allowDowngrade, reinstallSameVersion, SetStatus, AddLog);
                }
                catch (Exception e)
                {
                    AddLog($"Upgrade of {address}:{port} failed: {e.Message}");
                }
                SetStatus(Succeeded ? "Completed" : "Failed", 100);
                Completed?.Invoke(this, EventArgs.Empty);
            });
        }

        private void SetStatus(string status, double progress)
        {
            Status = status;
            Progress = progress;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private void AddLog(string line)
        {
            lock (m_logs)
                m_logs.Add(line);
        }

        public void Dispose()
        {
            StatusChanged = null;
            Completed = null;
        }
    }
}
