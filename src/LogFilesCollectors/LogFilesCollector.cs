/*
 * Gathers diagnostic material for a feedback report into a log directory and a shared
 * SessionDependentOutput. LogFilesCollector asks each finder for recent primary and backup log
 * files and copies them newest first, with PII redacted and large files cut to a head and a tail.
 * When a primary fails it falls back to a matching backup, then adds further backups until the
 * report size budget is exceeded. MiniBugReportCollector stores text returned by a supplied
 * delegate, and ThirdPartySoftwareInventoryCollector combines registry uninstall entries with
 * driverquery CSV output into one JSON document. Additions to SessionLog are made under
 * SessionInfoMutex, which is also held while measuring the total size.
 */
namespace Google.Play.Games.Feedback.LogFilesCollectors
{
    using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
    using Google.Hpe.Utils;
    using Logging;
    using Metrics;
    using Newtonsoft.Json;
    using Nito.AsyncEx;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Does all its work synchronously and, whenever it returns, returns an already completed task;
    /// cancellation stops collection between files and is reported only through the log.
    /// </summary>
    public class LogFilesCollector : ILogFilesCollector
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IFeedbackViewModelProperties _properties;

        private readonly List<LogFilesFinders.ILogFilesFinder> _logFilesFinders;

        private readonly PiiRedactor _piiRedactor;

        /// <summary>
        /// Built from SystemInfoCollectionTimeoutMs; the shown code uses it only in the
        /// interruption log message, while the token that actually stops collection comes from the
        /// caller.
        /// </summary>
        private readonly TimeSpan _logCollectionTimeout;

        private readonly ISimpleRecorder _recorderRef;

        public LogFilesCollector(
            IFeedbackViewModelProperties properties,
            List<LogFilesFinders.ILogFilesFinder> logFilesFinders,
            PiiRedactor piiRedactor,
            ISimpleRecorder recorderRef)
        {
            _properties = Require.NotNull(properties);
            _logFilesFinders = Require.NotNull(logFilesFinders);
            _piiRedactor = Require.NotNull(piiRedactor);
            _recorderRef = Require.NotNull(recorderRef);
            _logCollectionTimeout = TimeSpan.FromMilliseconds(_properties.SystemInfoCollectionTimeoutMs);
        }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        public Task CollectOutputAsync(
            LaunchFeedbackRequestData request,
            DirectoryInfo logDirectory,
            SessionDependentOutput sessionDependentOutput,
            CancellationToken cancellationToken)
        {
            List<FileInfo> logFiles = [];

            // Each cutoff is the current local time minus its threshold; for example, a threshold
            // of 48 hours evaluated at 12:00 gives a cutoff of 12:00 two days earlier.
            long hours = _properties.LogfileAgeThresholdHours;
            DateTime cutoffDate = DateTime.Now.AddHours(-hours);
            long installerHours = _properties.InstallerLogfileAgeThresholdHours;
            DateTime installerCutoffDate = DateTime.Now.AddHours(-installerHours);
            _log.Info($"Log file age threshold is {hours} hours.", $"Installer log file age threshold is {installerHours} hours.");

            // The backup log files are secondary - we'll gather them in case we
            // don't gather enough data otherwise. We prioritize first accordingly.
            List<FileInfo> backupLogFiles = [];
            // Every finder appends into the same two lists, choosing the installer cutoff or the
            // general one by its IsInstallerLog flag; the sorts below then reorder both lists by
            // last write time.
            foreach (LogFilesFinders.ILogFilesFinder logFilesFinder in _logFilesFinders)
            {
                DateTime dateToUse = logFilesFinder.IsInstallerLog ? installerCutoffDate : cutoffDate;
                logFilesFinder.FindLogFiles(logFiles, backupLogFiles, dateToUse);
            }

            // Newest first...
            logFiles.Sort((file1, file2) => DateTime.Compare(file2.LastWriteTime, file1.LastWriteTime));
            // Newest-first order matters twice: the backup fallback below takes the first matching
            // name, which is then the most recent backup, and the depth loop spends the size
            // budget on the newest backups first.
            backupLogFiles.Sort((file1, file2) => DateTime.Compare(file2.LastWriteTime, file1.LastWriteTime));

            // Our ideal distribution of logs across N files is probably N = breadth/depth. In practice we are not going to
            // take more than a few files, so I think if we ever find one log that's bigger than about 1/4 our file size
            // threshold, we should scrub it. Arguably 1/3 depth would be better.
            long reportSize = _properties.ReportSizeThresholdBytes;
            // For a 4,000,000-byte report budget this gives 1,000,000 bytes; files at or above
            // that size are truncated rather than read whole.
            long singleFileSizeThresholdBytes = reportSize / 4L;

            bool CollectLogFile(FileInfo log)
            {
                // Checked before the try so the catch-all below cannot swallow it; the exception
                // unwinds out of both loops to the handler at the end and stops all further
                // collection.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // A file that vanished since it was found counts as a failure, as does any
                    // read, redaction or write error, and a false result makes the caller look for
                    // a backup.
                    if (log.Exists)
                    {
                        _log.Info($"Collecting {log.Name}");

                        string outputPath = Path.Combine(logDirectory.FullName, log.Name);

                        // Files shorter than the per-file threshold are read whole; larger ones
                        // keep roughly that many bytes, split between the head and the tail.
                        string redactedLogFile = log.Length < singleFileSizeThresholdBytes ?
                            FileUtil.ReadAllTextWithoutLocking(log.FullName) :
                            ReadTruncatedFile(log.FullName);
                        // Redaction runs on the already truncated text, so the same redacted
                        // string goes to the output file and into the session proto.
                        redactedLogFile = _piiRedactor.RedactLogFile(redactedLogFile);

                        File.WriteAllText(outputPath, redactedLogFile);

                        // SessionLog is also filled by other collectors and read by
                        // CalculateCurrentSize, so additions take SessionInfoMutex.
                        using (Lock.On(sessionDependentOutput.SessionInfoMutex))
                        {
                            sessionDependentOutput.SessionInfo.SessionLog.Add(new SessionLog() { Name = log.Name, Log = redactedLogFile });
                        }

                        return true;
                    }

                    _log.Info($"Skipping {log.Name}");
                    return false;
                }
                catch (Exception ex)
                {
                    _log.Info($"Error reading {log.Name} [{ex}]");
                    return false;
                }
            }

            // Keeps the first lines of the file, up to about 5,000 bytes, and enough of its last
            // lines that head plus tail is about singleFileSizeThresholdBytes, joined by a marker
            // giving the bytes dropped. For example, a 3,000,000-byte file, a 1,000,000-byte
            // threshold and a head ending at byte 4,980 seek to 2,004,980; if the next newline is
            // at 2,005,100, the tail starts at 2,005,101 and 2,000,121 bytes are reported as
            // truncated.
            string ReadTruncatedFile(string path)
            {
                // FileShare.ReadWrite lets a log that another process still has open for writing
                // be read.
                using var fileInfoStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // Scan forward to find the next EOL by reading about the first 5K of the file.
                int bytesRead = 5000;
                byte[] bytesBuffer = new byte[bytesRead];
                bytesRead = fileInfoStream.Read(bytesBuffer, 0, bytesRead);
                // Walks bytesRead back until the last byte kept is a newline, so the head ends on
                // a whole line; cutting at a newline byte also never splits a multi-byte UTF-8
                // character. With no newline in the first block, the head is empty.
                for (; bytesRead > 0 && bytesBuffer[bytesRead - 1] != '\n'; bytesRead--) ;

                // Seek to FileSizeThreshold - bytesRead bytes from the end read forward until we find a newline.
                fileInfoStream.Seek(-singleFileSizeThresholdBytes + bytesRead, SeekOrigin.End);
                while (true)
                {
                    var iByte = fileInfoStream.ReadByte();
                    // Stops after consuming the newline, so the tail starts at the beginning of a
                    // line, or at end of file when no newline follows.
                    if (iByte < 0 || iByte == '\n')
                    {
                        break;
                    }
                }

                // We now have the full set of text we're going to read in.
                long bytesTruncated = fileInfoStream.Position - bytesRead;

                // Assemble the redacted log results.
                using StreamReader remainingStreamReader = new StreamReader(fileInfoStream);
                string newline = Environment.NewLine;
                return
                    System.Text.Encoding.UTF8.GetString(bytesBuffer, 0, bytesRead) +
                    $"{newline}{newline}{newline}... TRUNCATED {bytesTruncated} BYTES ...{newline}{newline}{newline}" +
                    remainingStreamReader.ReadToEnd();
            }

            // Gather the logs. NOTE: These will OperationCanceledException if the token we're using expires.
            _log.Info($"Populating SessionLogs...");
            // An already canceled token returns before Logger.Flush and before any file is copied,
            // so nothing is written to logDirectory.
            if (cancellationToken.IsCancellationRequested)
            {
                _log.Info($"Already canceled");
                return Task.CompletedTask;
            }
            Logger.Flush();

            try
            {
                // Primary logs are taken whatever their combined size; only the backup loop below
                // checks the report budget.
                foreach (FileInfo log in logFiles)
                {
                    if (!CollectLogFile(log))
                    {
                        _log.Info($"Failed to collect {log.Name}; looking for most recent backup");

                        // Find the first backup log file, if any, that starts with the same file name at the failed log, and try that.
                        // For eaxmple UnityMain-launcher.log and UnityMain-launcher_2023-11-21_14-53-33.364.log.bak
                        string nameToMatch = Path.GetFileNameWithoutExtension(log.Name);
                        // nameToMatch drops only the last extension, so UnityMain-launcher.log
                        // becomes UnityMain-launcher; because the backup list is newest first, the
                        // match is the most recent backup with that prefix.
                        FileInfo backupLogFile = backupLogFiles.FirstOrDefault(backupLogFile => backupLogFile.Name.StartsWith(nameToMatch));
                        if (backupLogFile != null)
                        {
                            // If the backup also fails, it stays in backupLogFiles and is tried
                            // once more in the depth loop below.
                            if (CollectLogFile(backupLogFile))
                            {
                                // If the backup also succeeds, remove this backup log file from the list
                                // so we don't try to collect it as a depth log later.
                                backupLogFiles.Remove(backupLogFile);
                            }
                        }
                    }
                }

                // Now gather depth logs.
                foreach (FileInfo log in backupLogFiles)
                {
                    // Simple and stupid management here - some breadth logs will certainly overrun our target size, and
                    // we may not be perfect about how much fits in a given depth bucket, but we can serialize this to a file
                    // and bail as soon as it appears we've exceeded the cutoff.
                    if (CalculateCurrentSize(sessionDependentOutput) > reportSize)
                    {
                        // The budget is checked before each file, not after, so the last file
                        // collected can push the total past reportSize. For example, with a
                        // 4,000,000-byte budget and 3,900,000 already used, a 1,000,000-byte
                        // backup is still added and the next check breaks. The event is recorded
                        // at most once per call because the loop ends here.
                        _recorderRef.LogInstantEvent(_properties.FeedbackBackupLogsSkippedSizeLimitReachedEventCode);
                        _log.Info($"Report threshold will be exceeded; skipping {log.Name}");

                        break;
                    }

                    // The result is ignored; a backup that fails here is simply skipped.
                    CollectLogFile(log);
                }

                var size =  CalculateCurrentSize(sessionDependentOutput);
                _log.Info($"Finished collecting SessionLogs; size={size}");
            }
            catch (OperationCanceledException)
            {
                // Reached when the token fires inside CollectLogFile; files already written stay
                // in the directory and the session. The custom format prints seconds and
                // milliseconds, so 2,500 ms appears as 2.500.
                _log.Info(
                    $"Session log collection interrupted;",
                    $"timeout=[{_logCollectionTimeout:s\\.fff}s]");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sums the protobuf serialized sizes of SessionInfo and of MiniBugReportInfo, counting 0
        /// until a mini bug report has been stored; it is taken under SessionInfoMutex so it does
        /// not race SessionLog additions.
        /// </summary>
        private static int CalculateCurrentSize(SessionDependentOutput sessionDependentOutput)
        {
            using (Lock.On(sessionDependentOutput.SessionInfoMutex))
            {
                return sessionDependentOutput.SessionInfo.CalculateSize() +
                    (sessionDependentOutput.MiniBugReportInfo?.CalculateSize() ?? 0);
            }
        }
    }

    /// <summary>
    /// Leaves all report gathering to the supplied function and only persists its result: null or
    /// empty text writes nothing, otherwise the text goes to mini_bug_report.log and replaces
    /// MiniBugReportInfo. Every exception, including cancellation, is caught and logged, so the
    /// returned task completes normally.
    /// </summary>
    public class MiniBugReportCollector : ILogFilesCollector
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private const string MiniBugReportFileName = "mini_bug_report.log";

        private readonly Func<CancellationToken, Task<string>> _collectMiniBugReportAsync;

        public MiniBugReportCollector(Func<CancellationToken, Task<string>> collectMiniBugReportAsync)
        {
            _collectMiniBugReportAsync = Require.NotNull(collectMiniBugReportAsync);
        }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        public async Task CollectOutputAsync(
            LaunchFeedbackRequestData request,
            DirectoryInfo logDirectory,
            SessionDependentOutput sessionDependentOutput,
            CancellationToken cancellationToken)
        {
            try
            {
                var miniBugReport = await _collectMiniBugReportAsync(cancellationToken);
                if (string.IsNullOrEmpty(miniBugReport))
                {
                    _log.Info($"MiniBugReport is empty.");
                    return;
                }

                // The file is written before the proto is set, so a write failure leaves
                // MiniBugReportInfo unchanged.
                File.WriteAllText(Path.Combine(logDirectory.FullName, MiniBugReportFileName), miniBugReport);

                // Once set, CalculateCurrentSize counts this report toward the size budget that
                // LogFilesCollector checks for backup logs.
                sessionDependentOutput.MiniBugReportInfo = new MiniBugReport() { CombinedCollectedLog = miniBugReport };

                int size = sessionDependentOutput.MiniBugReportInfo.CalculateSize();
                _log.Info($"Finished collecting MiniBugReport; size={size}");
            }
            catch (OperationCanceledException)
            {
                _log.Info($"MiniBugReport collection and writing interrupted");
            }
            catch (Exception ex)
            {
                _log.Error($"Error writing MiniBugReport output [{ex}]");
            }
        }
    }

    /// <summary>
    /// Produces one JSON inventory of installed software, read from the machine's Uninstall
    /// registry key, and of drivers, parsed from driverquery.exe CSV output. Both are gathered
    /// concurrently, written to third_party_software_inventory.json and added to SessionLog.
    /// Dispose stops each driverquery process this instance launched.
    /// </summary>
    public class ThirdPartySoftwareInventoryCollector : ILogFilesCollector
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Serialized by Json.NET, so the property names of this class and Driver become the JSON
        /// keys.
        /// </summary>
        private class Software
        {
            public string Name { get; init; }
            public string Publisher { get; init; }
            public string Version { get; init; }
        }

        private class Driver
        {
            public string ModuleName { get; init; }
            public string DisplayName { get; init; }
            public string Description { get; init; }
            public string DriverType { get; init; }
        }

        private const string ThirdPartySoftwareInventoryFileName = "third_party_software_inventory.json";

        private readonly IJobObject _jobObjectRef;

        /// <summary>
        /// Gets one stop action per driverquery launch; Dispose runs them in the order they were
        /// added.
        /// </summary>
        private readonly List<Action> _disposalActions = new();

        public ThirdPartySoftwareInventoryCollector(IJobObject jobObjectRef)
        {
            _jobObjectRef = Require.NotNull(jobObjectRef);
        }

        public void Initialize()
        {
        }

        public void Dispose()
        {
            foreach (Action action in _disposalActions)
            {
                action();
            }
        }

        public async Task CollectOutputAsync(
            LaunchFeedbackRequestData request,
            DirectoryInfo logDirectory,
            SessionDependentOutput sessionDependentOutput,
            CancellationToken cancellationToken)
        {
            // collect third party software inventory
            var getSoftwareTask = Task.Run(() => GetThirdPartySoftware().ToList(), cancellationToken).WaitAsync(cancellationToken);

            // collect third party driver inventory
            var getDriversTask = GetThirdPartyDriversAsync(cancellationToken);

            var softwareResult = await getSoftwareTask;
            var driverResult = await getDriversTask;

            // merge the results, convert to json, write to disk and session proto
            var result = new
            {
                software = softwareResult,
                drivers = driverResult
            };
            // Serialized as an object with software and drivers arrays; a failed driver query
            // gives an empty drivers array rather than null.
            var inventoryJson = JsonConvert.SerializeObject(result, Formatting.Indented);

            try
            {
                File.WriteAllText(Path.Combine(logDirectory.FullName, ThirdPartySoftwareInventoryFileName), inventoryJson);
            }
            catch (Exception e)
            {
                // The JSON is only added to SessionLog after the file has been written.
                _log.Warn($"failed to write third party software inventory to feedback directory: {e}");
                return;
            }

            AddToSessionLog(sessionDependentOutput, inventoryJson);
        }

        private static void AddToSessionLog(SessionDependentOutput sessionDependentOutput, string inventoryJson)
        {
            using (Lock.On(sessionDependentOutput.SessionInfoMutex))
            {
                sessionDependentOutput.SessionInfo.SessionLog.Add(
                    new SessionLog() { Name = ThirdPartySoftwareInventoryFileName, Log = inventoryJson });
            }
        }

        #region software collection

        /// <summary>
        /// As an iterator, it opens the key when enumeration starts, inside the Task.Run above, and
        /// disposes it when enumeration ends. A missing Uninstall key yields nothing, and subkeys
        /// that cannot be opened are skipped.
        /// </summary>
        private static IEnumerable<Software> GetThirdPartySoftware()
        {
            using var uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstallKey == null)
            {
                _log.Warn($"Uninstall reg key missing.");
                yield break;
            }

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                using var key = uninstallKey.OpenSubKey(subKeyName);
                if (key != null)
                {
                    yield return new Software()
                    {
                        Name = GetValueOrNullText(key, "DisplayName"),
                        Publisher = GetValueOrNullText(key, "Publisher"),
                        Version = GetValueOrNullText(key, "DisplayVersion")
                    };
                }
            }
        }

        /// <summary>
        /// Absent values become the literal text &lt;missing&gt;, so none of the three Software
        /// fields is null in the JSON.
        /// </summary>
        private static string GetValueOrNullText(Microsoft.Win32.RegistryKey key, string valueName) =>
            key.GetValue(valueName)?.ToString() ?? "<missing>";

        #endregion software collection

        #region driver collection

        /// <summary>
        /// Returns an empty list rather than null when driverquery gave no output, the header does
        /// not match, or parsing throws.
        /// </summary>
        private async Task<List<Driver>> GetThirdPartyDriversAsync(CancellationToken cancellationToken)
        {
            var driverQueryOutput = await GetDriverQueryOutputAsync(cancellationToken);
            if (string.IsNullOrEmpty(driverQueryOutput))
            {
                _log.Info($"driverquery provided no output");
                return new();
            }

            var csvParser = new CsvParser(driverQueryOutput);
            if (!IsDriverListHeaderValid(csvParser.HeaderRow))
            {
                _log.Info($"driverquery CSV header was invalid");
                return new();
            }

            try
            {
                // normally, there are no different noteworthy rows. but this will be useful if i do need to adjust current columns
                return csvParser.Select(GetDriverFromRow).Where(driver => driver != null).ToList();
            }
            catch (Exception e)
            {
                _log.Info($"driverquery parsing failed: {e}");
            }

            return new List<Driver>();
        }

        private static bool IsDriverListHeaderValid(CsvRow row)
        {
            // Only the first four columns are compared, so the extra columns that /V adds may
            // follow; a header with fewer than four columns fails SequenceEqual.
            var first4 = row.Take(4);
            var expectedHeaderRowStart = new string[] { "Module Name", "Display Name", "Description", "Driver Type" };
            return first4.SequenceEqual(expectedHeaderRowStart);
        }

        private static Driver GetDriverFromRow(CsvRow row)
        {
            if (row.Count < 4)
            {
                return null;
            }

            return new Driver()
            {
                ModuleName = row[0],
                DisplayName = row[1],
                Description = row[2],
                DriverType = row[3]
            };
        }

        /// <summary>
        /// Launches driverquery.exe from the system directory and awaits a TaskCompletionSource
        /// that the Exited handler resolves with stdout, or with null if reading fails. Launch
        /// errors and cancellation return null; on cancellation the handler is detached before the
        /// process is stopped.
        /// </summary>
        private async Task<string> GetDriverQueryOutputAsync(CancellationToken cancellationToken)
        {
            var driverQueryOutput = new TaskCompletionSource<string>();
            FullOutputCapturingProcessWrapper driverQueryProcess = null;
            try
            {
                var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
                var driverQueryPath = Path.Combine(systemDirectory, "driverquery.exe");
                // /FO CSV selects comma-separated output and /V adds verbose columns; the first
                // four are what IsDriverListHeaderValid checks and GetDriverFromRow reads.
                var arguments = "/FO CSV /V";

                // Redirecting standard output requires UseShellExecute to be false, and
                // CreateNoWindow keeps a console window from appearing.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = driverQueryPath,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };

                driverQueryProcess = new FullOutputCapturingProcessWrapper(_jobObjectRef, startInfo);

                // Subscribed and registered before Start, so an exit right after launch still
                // reaches the handler and Dispose can stop the process.
                driverQueryProcess.Exited += DriverQueryProcess_Exited;
                _disposalActions.Add(StopDriverQueryProcess);

                driverQueryProcess.Start();

                // Cancellation of this wait lands in the OperationCanceledException handler below.
                return await driverQueryOutput.WaitAsOwnerAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _log.Info($"driverquery process launch cancelled");

                if (driverQueryProcess != null)
                {
                    driverQueryProcess.Exited -= DriverQueryProcess_Exited;
                    driverQueryProcess.Exit();
                }
            }
            catch (Exception ex)
            {
                _log.Info($"driverquery process launch failed: {ex}");
            }

            return null;

            void DriverQueryProcess_Exited(object sender, EventArgs ea)
            {
                // Fire-and-forget: the discarded task resolves driverQueryOutput itself and
                // catches its own errors inside its try.
                _ = ReadDriverQueryOutputAsync();
            }

            void StopDriverQueryProcess()
            {
                try
                {
                    driverQueryProcess.Exited -= DriverQueryProcess_Exited;
                    driverQueryProcess.Exit();
                }
                catch { }
            }

            async Task ReadDriverQueryOutputAsync()
            {
                _log.Info($"driverquery complete");

                try
                {
                    var driverStdOut =
                        // maybe naive: extending timeout here because this is called before stopping the process.
                        // don't want to call it after as the output is discarded. this means we'll use whatever
                        // timeout we have for reading stdout as it may be more buffered output for the completed command.
                        await driverQueryProcess.ReadAllStandardOutputAfterExitAsync();

                    // Runs only after stdout has been fully read, and it also detaches this
                    // handler.
                    StopDriverQueryProcess();

                    // TrySetResult returns false only if the source already holds a result; that
                    // case is just logged.
                    if (!driverQueryOutput.TrySetResult(driverStdOut))
                    {
                        _log.Warn($"driverquery process cancelled");
                    }
                }
                catch (OperationCanceledException)
                {
                    _log.Info($"timed out while trying to read driverquery results stdout");
                    // A null result makes GetThirdPartyDriversAsync return an empty list.
                    driverQueryOutput.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    _log.Error($"failed to fetch driverquery results: [{ex}]");
                    driverQueryOutput.TrySetResult(null);
                }
            }
        }

        #endregion driver collection
    }
}
