// Stand-in for the host's logging constants and log file helpers.
using System.IO;
using System.Linq;

namespace Genetec.UnitCertificationTool.Utils.Logging
{
    public static class LogMsg
    {
        public static readonly string LONG_DASH_LINE = new string('-', 80);
    }

    public static class LoggerHelpers
    {
        /// <summary>The name with each character that a file name cannot hold replaced by '_'.</summary>
        public static string MakeValidFileName(string name) => new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
    }
}
