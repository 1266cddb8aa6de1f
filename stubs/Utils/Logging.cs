// Stand-in for the host's logging: the suite logger interface and the global file logger.
using System;
using System.IO;

namespace Genetec.UnitCertificationTool.Utils.Logging
{
    public enum LogLevel { Debug, Info, Extended }

    public interface ILogger
    {
        void Log(string message, LogLevel level = LogLevel.Info);
        void LogAppend(string message, LogLevel level = LogLevel.Info);
        void LogInfo(string message);
        void LogSuccess(string message);
        void LogWarning(string message);
        void LogFailure(string message, int indent = 0);
        void LogNotSupported(string message, int indent = 0);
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
