/*
 * Groups the resources that suites and running tests share: cancellation token, extension wrapper,
 * logger, test engine and telnet trace recorder. RecordedTelnetTrace has no setter here; callers
 * add to it through AddRecordedTelnetTrace.
 */
using ExtensionWrapper;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils.Logging;
using Genetec.UnitCertificationTool.Utils.Telnet;
using System.Threading;

namespace ExtensionTests.Repository
{
    /// <summary>
    /// Interface representing all shared resources accross the tests suites and running tests.
    /// </summary>
    public interface IOngoingTestFrameworkData
    {
        System.Threading.CancellationToken CancellationToken { get; set; }
        AsyncExtensionWrapper ExtensionWrapper { get; set; }
        ILogger Logger { get; set; }
        string RecordedTelnetTrace { get; }
        TelnetTraceRecorder TelnetTraceRecorder { get; set; }
        TestEngine TestEngine { get; set; }

        void AddRecordedTelnetTrace(string recordedTelnetTrace);
    }
}
