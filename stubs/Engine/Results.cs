// Stand-in for the host test engine's results, statuses, attributes and exceptions.
using System;
using System.Collections.Generic;
using System.Linq;
using Genetec.UnitCertificationTool.Utils.Logging;

namespace Genetec.UnitCertificationTool.CertificationTestEngine
{
    [Flags]
    public enum ResultStatus
    {
        Null = 0,
        Success = 1,
        Failed = 2,
        NotSupported = 4,
        Warning = 8,
        Aborted = 16,
        Inconclusive = 32
    }

    public enum TestRequirementLevel { Optional, Elective, Mandatory, Required, Critical, MustSupport, MustSupportWithConstraint }

    public enum TestStability { Stable, Critical }

    public abstract class AbsTestResult
    {
        public string TestSuiteName { get; set; }
        public string TestName { get; set; }
        public virtual ResultStatus Status { get; set; }
        public string Details { get; set; } = "";
        public string Log { get; set; } = "";

        public AbsTestResult SetStatus(ResultStatus status)
        {
            Status = status;
            return this;
        }
        public string Description { get; set; }
    }

    public class TestResult : AbsTestResult
    {
        public TestResult() { }

        public TestResult(TestSuiteDescriptionAttribute suite, TestDescriptionAttribute test)
        {
            TestSuiteName = suite?.Name;
            TestName = test?.Name;
        }
    }

    /// <summary>A result whose status is the worst of its intermediate results.</summary>
    public class CompositeTestResult : TestResult
    {
        private ResultStatus m_status = ResultStatus.Null;

        public List<AbsTestResult> IntermediateResults { get; } = new List<AbsTestResult>();

        public CompositeTestResult() { }

        public CompositeTestResult(TestSuiteDescriptionAttribute suite, TestDescriptionAttribute test) : base(suite, test) { }

        public void AddIntermediateResult(AbsTestResult result)
        {
            if (result != null)
                IntermediateResults.Add(result);
        }

        public override ResultStatus Status
        {
            get
            {
                var all = IntermediateResults.Aggregate(m_status, (s, r) => s | r.Status);
                foreach (var worst in new[] { ResultStatus.Failed, ResultStatus.Aborted, ResultStatus.Warning, ResultStatus.Success, ResultStatus.NotSupported, ResultStatus.Inconclusive })
                {
                    if (all.HasFlag(worst))
                        return worst;
                }
                return ResultStatus.Null;
            }
            set => m_status = value;
        }

        public void AddIntermediateResult(ResultStatus status) => AddIntermediateResult(new TestResult { Status = status });
    }

    /// <summary>A composite result that succeeds as soon as one of its intermediate results succeeds.</summary>
    public class AtLeastOneSuccessCompositeTestResult : CompositeTestResult
    {
        public AtLeastOneSuccessCompositeTestResult(TestSuiteDescriptionAttribute suite, TestDescriptionAttribute test) : base(suite, test) { }

        public override ResultStatus Status
        {
            get => IntermediateResults.Any(r => r.Status == ResultStatus.Success) ? ResultStatus.Success : base.Status;
            set => base.Status = value;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TestDescriptionAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public TestRequirementLevel RequirementLevel { get; set; }
        public int Order { get; set; }
        public string RequiredCaps { get; set; }
        public bool ExtensionOrDriverBased { get; set; }
        public string[] RequiredConfigurableParameters { get; set; }
        public int EDCPTestCaseId { get; set; }
        public TestCoverageGenerator.TestConstraintId[] SatisfiedConstraints { get; set; }
        public TestStability TestStability { get; set; }
        public string Filter { get; set; }
        public bool RequiresHumanInteraction { get; set; }
        public UnitStates RequiredUnitState { get; set; }
    }

    public enum UnitStates { UnitStates_Any, UnitStates_OnlineStreamingIdle }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class TestSuiteDescriptionAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public int Order { get; set; }
        public bool RequiresHumanInteraction { get; set; }
        public ManagedOnlyUtils.EDCP.TestSuiteId[] EDCPTestSuiteIds { get; set; }
    }

    /// <summary>Thrown by a suite's setup: every test of the suite takes its status.</summary>
    public class TestSuiteException : Exception
    {
        public ResultStatus Status { get; }

        public TestSuiteException(ResultStatus status, string message) : base(message)
        {
            Status = status;
        }

        public TestSuiteException(ResultStatus status, string message, Exception innerException) : base(message, innerException)
        {
            Status = status;
        }
    }

    public class TestCaseException : Exception
    {
        public TestCaseException(string message) : base(message) { }

        public TestCaseException(ResultStatus status, string message) : base(message)
        {
            Status = status;
        }

        public ResultStatus Status { get; } = ResultStatus.Failed;

        /// <summary>Logs the exception on the suite and fails (or aborts on cancellation) the result.</summary>
        public static void GenericHandler(ILogger logger, Exception e, AbsTestResult result) => logger.LogFailure(Handle(e, result));

        /// <summary>Writes the exception to the output and fails (or aborts on cancellation) the result.</summary>
        public static void GenericHandler(Exception e, AbsTestResult result, System.Text.StringBuilder output) => output.AppendLine("FAILURE: " + Handle(e, result));

        private static string Handle(Exception e, AbsTestResult result)
        {
            if (e is AggregateException aggregate && aggregate.InnerException != null)
                e = aggregate.InnerException;

            if (e is OperationCanceledException)
            {
                result.Status = ResultStatus.Aborted;
                return "Test aborted.";
            }

            result.Status = (e as TestCaseException)?.Status ?? ResultStatus.Failed;
            result.Details += e.Message;
            return $"Exception raised during the test: {e.GetType().Name}: {e.Message}";
        }
    }

    public enum TestEventType { OperationFailed }

    public class TestEventInfo : EventArgs
    {
        public TestEventType Type { get; }
        public string Message { get; }
        public LogLevel Level { get; }

        public TestEventInfo(TestEventType type, string message, LogLevel level)
        {
            Type = type;
            Message = message;
            Level = level;
        }
    }

    public class TestOptions
    {
        public static TestOptions Instance { get; } = new TestOptions();

        /// <summary>The folder where the logs, extracted capabilities and saved frames go.</summary>
        public string TestLogSaveLocation { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ExtensionTestsLogs");
    }
}

namespace TestCoverageGenerator
{
    public enum TestConstraintId
    {
        All, ExtensionBased, MediaTunnelingTCP, Events_Motion, DriverMode, ExtensionMode, RTpTransportProtocol,
        RtspTransportProtocol, StreamingVideoPlayback, UdpTransport, UnicastRtp, TestMetadataStreaming,
        TestMetadataStreaming_RtspOverTCP, DeviceHasNetworkCapability, ExtensionMode__4LS, DriverMode__4LM_or_4LN
    }
}

namespace Genetec.UnitCertificationTool.ManagedOnlyUtils.EDCP
{
    public enum TestSuiteId { GD6281_General, ExtensionMotionDetection, TestSuite_LprCameraNetwork }
}
