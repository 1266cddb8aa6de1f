// Stand-in for the host's logging: the suite logger interface and the global file logger.
using System;
using System.IO;

namespace Genetec.UnitCertificationTool.Utils.Logging
{
    public enum LogLevel { Debug, Info }

    public interface ILogger
    {
        // The level is the indentation of the line in the test's log.
        void Log(string message, int outputLevel = 0);
        void LogAppend(string message, int outputLevel = 0);
        void LogInfo(string message, int outputLevel = 0);
        void LogSuccess(string message, int outputLevel = 0);
        void LogWarning(string message, int outputLevel = 0);
        void LogError(string message, int outputLevel = 0);
        void LogFailure(string message, int outputLevel = 0);
        void LogNotSupported(string message, int outputLevel = 0);
    }

    public static class GlobalLogger
    {
        public static string LogFilePath => Path.Combine(Genetec.UnitCertificationTool.CertificationTestEngine.TestOptions.Instance.TestLogSaveLocation, "global.log");

        public static DateTime GetDateTime() => DateTime.Now;

        public static void Log(Exception ex) => LogToFile(ex?.ToString());

        public static void LogToFile(object message)
        {
            lock (typeof(GlobalLogger))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                File.AppendAllText(LogFilePath, $"{GetDateTime():O} {message}{Environment.NewLine}");
            }
        }
    }
}
