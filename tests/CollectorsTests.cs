using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Feedback.LogFilesFinders;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Google.Play.Games.Feedback.Tests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty temp folders, deleted
    /// in Dispose.
    /// </summary>
    public class CollectorsTests : IDisposable
    {
        private readonly DirectoryInfo _sourceDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        private readonly DirectoryInfo _logDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        private readonly SessionDependentOutput _output = new SessionDependentOutput("test os");
        private readonly Properties _properties = new Properties();
        private readonly Recorder _recorder = new Recorder();

        public void Dispose()
        {
            _sourceDirectory.Delete(true);
            _logDirectory.Delete(true);
        }

        /// <summary>
        /// The file is backdated by ageHours so that cut-offs and newest-first ordering can be
        /// tested. The default of 0 means now.
        /// </summary>
        private FileInfo WriteLog(string name, string text, double ageHours = 0)
        {
            var file = new FileInfo(Path.Combine(_sourceDirectory.FullName, name));
            File.WriteAllText(file.FullName, text);
            file.LastWriteTime = DateTime.Now.AddHours(-ageHours);
            return file;
        }

        private Task CollectLogsAsync(Finder finder, CancellationToken cancellationToken = default)
        {
            var collector = new LogFilesCollector(_properties, new List<ILogFilesFinder> { finder }, new PiiRedactor(), _recorder);
            return collector.CollectOutputAsync(new LaunchFeedbackRequestData(), _logDirectory, _output, cancellationToken);
        }

        /// <summary>
        /// Names are listed in the order the collector attached them.
        /// </summary>
        private string[] SessionLogNames => _output.SessionInfo.SessionLog.Select(log => log.Name).ToArray();

        [Fact]
        public async Task LogFilesCollector_RedactsWritesAndAttachesFoundLogs()
        {
            // Both the address and the IP become "<redacted>".
            await CollectLogsAsync(new Finder { Logs = { WriteLog("app.log", "mail me@example.com from 10.1.2.3\n") } });

            var expected = "mail <redacted> from <redacted>\n";
            Assert.Equal(expected, File.ReadAllText(Path.Combine(_logDirectory.FullName, "app.log")));
            var sessionLog = Assert.Single(_output.SessionInfo.SessionLog);
            Assert.Equal("app.log", sessionLog.Name);
            Assert.Equal(expected, sessionLog.Log);
        }

        [Fact]
        public async Task LogFilesCollector_GivesInstallerFindersTheInstallerCutOff()
        {
            var finder = new Finder();
            var installerFinder = new Finder { IsInstallerLog = true };
            var collector = new LogFilesCollector(_properties, new List<ILogFilesFinder> { finder, installerFinder }, new PiiRedactor(), _recorder);

            await collector.CollectOutputAsync(null, _logDirectory, _output, default);

            // The cut-off was taken before this line, so it lies up to a minute before now minus
            // 24 hours.
            Assert.InRange(finder.CutOffTime, DateTime.Now.AddHours(-24).AddMinutes(-1), DateTime.Now.AddHours(-24));
            Assert.InRange(installerFinder.CutOffTime, DateTime.Now.AddHours(-72).AddMinutes(-1), DateTime.Now.AddHours(-72));
        }

        [Fact]
        public async Task LogFilesCollector_KeepsHeadAndTailOfFileAtQuarterOfBudget()
        {
            // 1000 lines of 10 bytes: exactly a quarter of the budget.
            _properties.ReportSizeThresholdBytes = 40_000;
            var text = string.Concat(Enumerable.Range(1, 1000).Select(i => $"line {i:D4}\n"));

            await CollectLogsAsync(new Finder { Logs = { WriteLog("big.log", text) } });

            // The head is the first 5000 bytes; the tail starts after the line that the seek lands in.
            var newline = Environment.NewLine;
            var expected = text.Substring(0, 5000) + $"{newline}{newline}{newline}... TRUNCATED 10 BYTES ...{newline}{newline}{newline}" + text.Substring(5010);
            Assert.Equal(expected, Assert.Single(_output.SessionInfo.SessionLog).Log);
        }

        [Fact]
        public async Task LogFilesCollector_FallsBackToNewestMatchingBackupThenCollectsTheRest()
        {
            // app.log is never written, so the collector must fall back to a backup.
            var finder = new Finder
            {
                Logs = { new FileInfo(Path.Combine(_sourceDirectory.FullName, "app.log")) },
                Backups =
                {
                    WriteLog("app_1.log.bak", "older", ageHours: 2),
                    WriteLog("app_2.log.bak", "newer", ageHours: 1),
                    WriteLog("zz.log.bak", "other", ageHours: 0.5),
                },
            };

            await CollectLogsAsync(finder);

            // app_2 is the newest backup matching "app", so it comes first. The rest follow newest
            // first: zz (0.5 h), then app_1 (2 h).
            Assert.Equal(new[] { "app_2.log.bak", "zz.log.bak", "app_1.log.bak" }, SessionLogNames);
        }

        [Fact]
        public async Task LogFilesCollector_StopsBackupsOverBudgetAndRecordsIt()
        {
            // Each backup is 90 bytes of text plus record overhead. The overhead is not pinned, so
            // only a range of counts is asserted.
            _properties.ReportSizeThresholdBytes = 400;
            var finder = new Finder();
            for (var i = 0; i < 10; i++)
            {
                finder.Backups.Add(WriteLog($"backup{i}.log", new string('x', 90), ageHours: i));
            }

            await CollectLogsAsync(finder);

            var collected = SessionLogNames;
            Assert.InRange(collected.Length, 1, 9);
            Assert.Equal(Enumerable.Range(0, collected.Length).Select(i => $"backup{i}.log"), collected);
            // The backup that crosses the 400-byte budget is still attached. The skip is recorded
            // exactly once.
            Assert.True(_output.SessionInfo.CalculateSize() > 400);
            Assert.Equal(_properties.FeedbackBackupLogsSkippedSizeLimitReachedEventCode, Assert.Single(_recorder.Events));
        }

        [Fact]
        public async Task LogFilesCollector_CollectsNothingWhenAlreadyCancelled()
        {
            // A token cancelled in advance must leave no file and no log, and must not throw.
            await CollectLogsAsync(new Finder { Logs = { WriteLog("app.log", "text") } }, new CancellationToken(true));

            Assert.Empty(_output.SessionInfo.SessionLog);
            Assert.Empty(_logDirectory.GetFiles());
        }

        [Fact]
        public async Task MiniBugReportCollector_WritesAndAttachesReportButNotAnEmptyOne()
        {
            // An empty report leaves no file, and MiniBugReportInfo stays null.
            await new MiniBugReportCollector(_ => Task.FromResult(string.Empty)).CollectOutputAsync(null, _logDirectory, _output, default);
            Assert.Empty(_logDirectory.GetFiles());
            Assert.Null(_output.MiniBugReportInfo);

            await new MiniBugReportCollector(_ => Task.FromResult("report")).CollectOutputAsync(null, _logDirectory, _output, default);
            Assert.Equal("report", File.ReadAllText(Path.Combine(_logDirectory.FullName, "mini_bug_report.log")));
            Assert.Equal("report", _output.MiniBugReportInfo.CombinedCollectedLog);
        }

        [Fact]
        public async Task ThirdPartySoftwareInventoryCollector_ListsSoftwareAndDrivers()
        {
            // Naming the key after the random temp folder keeps it unique. Writing under
            // LocalMachine needs administrator rights.
            var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + _sourceDirectory.Name;
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue("DisplayName", "Test Software");
                key.SetValue("Publisher", "Test Publisher");
            }

            try
            {
                using var collector = new ThirdPartySoftwareInventoryCollector(new JobObject());
                await collector.CollectOutputAsync(null, _logDirectory, _output, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            }
            finally
            {
                // This runs even if collection throws, so the test key never stays in the
                // registry.
                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
            }

            var json = File.ReadAllText(Path.Combine(_logDirectory.FullName, "third_party_software_inventory.json"));
            var sessionLog = Assert.Single(_output.SessionInfo.SessionLog);
            Assert.Equal("third_party_software_inventory.json", sessionLog.Name);
            Assert.Equal(json, sessionLog.Log);
            var inventory = JObject.Parse(json);
            Assert.Contains(inventory["software"], software =>
                (string)software["Name"] == "Test Software" && (string)software["Publisher"] == "Test Publisher" && (string)software["Version"] == "<missing>");
            var module = Path.GetFileName(Directory.GetDirectories("/sys/module").First());
            Assert.Contains(inventory["drivers"], driver => (string)driver["ModuleName"] == module && (string)driver["DriverType"] == "Kernel");
        }

        /// <summary>
        /// Records the cut-off it was given, and returns its preset lists whatever that cut-off is.
        /// </summary>
        private class Finder : ILogFilesFinder
        {
            public bool IsInstallerLog { get; init; }
            public List<FileInfo> Logs { get; } = new();
            public List<FileInfo> Backups { get; } = new();
            public DateTime CutOffTime { get; private set; }

            public void FindLogFiles(List<FileInfo> logFiles, List<FileInfo> backupLogFiles, DateTime cutOffTime)
            {
                CutOffTime = cutOffTime;
                logFiles.AddRange(Logs);
                backupLogFiles.AddRange(Backups);
            }
        }

        private class Recorder : ISimpleRecorder
        {
            public List<BattlestarEventCode> Events { get; } = new();

            public void LogInstantEvent(BattlestarEventCode eventCode) => Events.Add(eventCode);

            public void LogInstantEventWithMetric(BattlestarEventCode eventCode, int metric, RecordDetails details) => Events.Add(eventCode);
        }

        private class Properties : IFeedbackViewModelProperties
        {
            public string WindowsOsVersion => "test os";
            public string WindowTitle => "Feedback";
            public FeedbackSource FeedbackSource => FeedbackSource.Unspecified;
            public long SystemInfoCollectionTimeoutMs => 30_000;
            public long LogfileAgeThresholdHours => 24;
            public long InstallerLogfileAgeThresholdHours => 72;
            /// <summary>
            /// Settable so that tests can shrink the report budget.
            /// </summary>
            public long ReportSizeThresholdBytes { get; set; } = 10_000_000;
            public BattlestarEventCode LogsCollectionTimeoutEventCode => BattlestarEventCode.LogsCollectionTimeout;
            public BattlestarEventCode FeedbackSubmittedEventCode => BattlestarEventCode.FeedbackSubmitted;
            public BattlestarEventCode FeedbackBackupLogsSkippedSizeLimitReachedEventCode => BattlestarEventCode.FeedbackBackupLogsSkippedSizeLimitReached;
        }
    }
}
