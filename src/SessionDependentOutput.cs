/*
 * Holds the output of one collection session. The view model creates one per session and passes it
 * to every collector, and Submit copies its system, session and mini bug report info into the
 * upload.
 */
using System.IO.Compression;
using System.IO.MemoryMappedFiles;

using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf.WellKnownTypes;

namespace Google.Play.Games.Feedback
{
    public class SessionDependentOutput
    {
        public const string CrashReportSearchUrlFileName = "crash_report_search_url.log";

        public SystemInfo SystemInfo { get; }
        public readonly object SessionInfoMutex = new object();
        public readonly SessionInfo SessionInfo = new SessionInfo();
        public MiniBugReport MiniBugReportInfo;

        public SessionDependentOutput(string windowsOsVersion)
        {
            SystemInfo = new SystemInfo()
            {
                WindowsOsVersion = windowsOsVersion
            };
        }
    }
}
