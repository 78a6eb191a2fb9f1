using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Feedback.LogFilesFinders;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Nito.AsyncEx;

namespace Google.Play.Games.Feedback.Example
{
    /// <summary>
    /// Does the caller's part for the collection that the feedback dialog starts: collects a
    /// folder's log files, a mini bug report of this machine and the software inventory into a new
    /// temp folder, then prints what was collected.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 1 on bad arguments and 0 once collection has ended, even if some collectors
        /// failed or timed out.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: Example.exe FOLDER, where FOLDER is an existing folder of log files.");
                return 1;
            }

            var properties = new Properties();
            var recorder = new Recorder();
            var collectors = new List<ILogFilesCollector>
            {
                new LogFilesCollector(properties, new List<ILogFilesFinder> { new FolderFinder(args[0]) }, new PiiRedactor(), recorder),
                new MiniBugReportCollector(_ => Task.FromResult(
                    $"OS version: {Environment.OSVersion}{Environment.NewLine}Processor count: {Environment.ProcessorCount}{Environment.NewLine}")),
                new ThirdPartySoftwareInventoryCollector(new JobObject()),
            };
            collectors.ForEach(collector => collector.Initialize());

            var output = new SessionDependentOutput(properties.WindowsOsVersion);
            // A random name under the temp path keeps runs apart. The folder is not deleted; its
            // path is printed below.
            var logDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // One token limits both each collector and the wait below. 30,000 ms is 30 seconds.
            using var tokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(properties.SystemInfoCollectionTimeoutMs));
            var request = new LaunchFeedbackRequestData();

            // As in the view model, one collector's failure is reported and does not stop the others.
            var collectionTasks = collectors.Select(async collector =>
            {
                try
                {
                    // Task.Run keeps a collector that blocks before its first await from holding
                    // up the Select that starts the others. An already cancelled token keeps it
                    // from starting.
                    await Task.Run(() => collector.CollectOutputAsync(request, logDirectory, output, tokenSource.Token), tokenSource.Token);
                }
                catch (Exception e)
                {
                    // This also catches OperationCanceledException, so a collector cut off by the
                    // timeout is reported as failed.
                    Console.Error.WriteLine($"{collector.GetType().Name} failed: {e.Message}");
                }
            });

            try
            {
                // Each task above catches everything, so WhenAll never faults. Only WaitAsync
                // throws, when the token fires, and it leaves unfinished collectors running.
                await Task.WhenAll(collectionTasks).WaitAsync(tokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Collection timed out.");
            }

            collectors.ForEach(collector => collector.Dispose());

            Console.WriteLine($"Collected into {logDirectory.FullName}");
            // After a timeout, collectors may still be adding logs, so SessionInfo is read under
            // its mutex.
            using (Lock.On(output.SessionInfoMutex))
            {
                foreach (var sessionLog in output.SessionInfo.SessionLog)
                {
                    // This counts UTF-8 bytes, not characters: "é" counts as 2.
                    Console.WriteLine($"  {sessionLog.Name}: {Encoding.UTF8.GetByteCount(sessionLog.Log)} bytes");
                }
            }

            return 0;
        }

        /// <summary>
        /// Gives the folder's *.log files as logs and its other files as backups, each written after
        /// the cut-off.
        /// </summary>
        private class FolderFinder : ILogFilesFinder
        {
            private readonly DirectoryInfo _folder;

            public FolderFinder(string folder)
            {
                _folder = new DirectoryInfo(folder);
            }

            /// <summary>
            /// With false, this finder gets the regular 24-hour cut-off, not the installer one.
            /// </summary>
            public bool IsInstallerLog => false;

            public void FindLogFiles(List<FileInfo> logFiles, List<FileInfo> backupLogFiles, DateTime cutOffTime)
            {
                // The comparison is strict, so a file written exactly at the cut-off is skipped.
                // The extension test is case-sensitive, and "a.log.bak" has the extension ".bak".
                foreach (var file in _folder.GetFiles().Where(file => file.LastWriteTime > cutOffTime))
                {
                    (file.Extension == ".log" ? logFiles : backupLogFiles).Add(file);
                }
            }
        }

        private class Recorder : ISimpleRecorder
        {
            public void LogInstantEvent(BattlestarEventCode eventCode)
            {
                Console.WriteLine($"Event: {eventCode}");
            }

            public void LogInstantEventWithMetric(BattlestarEventCode eventCode, int metric, RecordDetails details)
            {
                Console.WriteLine($"Event: {eventCode}, metric {metric}");
            }
        }

        /// <summary>
        /// Fixed values: 30 s to collect, 24 h for logs, 72 h for installer logs, and a
        /// 10,000,000-byte report budget.
        /// </summary>
        private class Properties : IFeedbackViewModelProperties
        {
            public string WindowsOsVersion => Environment.OSVersion.VersionString;
            public string WindowTitle => "Feedback";
            public FeedbackSource FeedbackSource => FeedbackSource.Unspecified;
            public long SystemInfoCollectionTimeoutMs => 30_000;
            public long LogfileAgeThresholdHours => 24;
            public long InstallerLogfileAgeThresholdHours => 72;
            public long ReportSizeThresholdBytes => 10_000_000;
            public BattlestarEventCode LogsCollectionTimeoutEventCode => BattlestarEventCode.LogsCollectionTimeout;
            public BattlestarEventCode FeedbackSubmittedEventCode => BattlestarEventCode.FeedbackSubmitted;
            public BattlestarEventCode FeedbackBackupLogsSkippedSizeLimitReachedEventCode => BattlestarEventCode.FeedbackBackupLogsSkippedSizeLimitReached;
        }
    }
}
