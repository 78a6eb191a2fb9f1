/*
 * Drives a feedback form: while the window is open it collects local logs and system information
 * into a new temporary folder, and when the user submits it builds a feedback request and uploads
 * it. CompileFeedbackLogs starts every log collector in parallel under a cancellation token that
 * fires after a configured timeout. Collection is marked complete when all collectors finish or
 * when the timeout fires, and that enables Submit. The request's entry point turns on a faster
 * mode, which skips waiting for logs and changes the title, headline style and label text. Clear
 * resets all per-session state between sessions, and the window calls it on every close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Threading;
using Google.Hpe.Utils;
using Google.Play.Games.Feedback.Properties;
using Google.Play.Games.Gateway;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.WpfUtils.ViewModels;
using Google.Play.Games.WpfUtils.Views;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Nito.AsyncEx;

namespace Google.Play.Games.Feedback
{
    public class FeedbackViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Regex for an opening tag. The lazy .*? stops at the first closing brace, so
        /// "{BEGIN_LINK_TOS}" matches as a whole and its key starts at index 12.
        /// </summary>
        private const string BeginLink = "{BEGIN_LINK_.*?}";
        /// <summary>
        /// Closing-tag template. {key} is replaced with the key from the matching opening tag,
        /// which gives, for example, {END_LINK_TOS}.
        /// </summary>
        private const string EndLink = "{END_LINK_{key}}";
        /// <summary>
        /// Link key whose target is the per-session log folder; it has no entry until SetupLogDir
        /// adds one.
        /// </summary>
        private const string LogDirKey = "LOGDIR";
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IFeedbackUploader _feedbackUploader;
        private readonly Dispatcher _dispatcher;
        private readonly IIoOperations _ioOperations;
        /// <summary>
        /// Each collector is initialized once, run once per session and disposed by this class.
        /// </summary>
        private readonly List<LogFilesCollectors.ILogFilesCollector> _logFilesCollectors;
        private readonly IFeedbackViewModelProperties _properties;
        private readonly ISimpleRecorder _recorderRef;

        /// <summary>
        /// Maps link keys found in resource text to their targets. A key that is missing here, or
        /// whose value is empty, is rendered as plain text.
        /// </summary>
        private readonly Dictionary<string, string> _linkDictionary = new Dictionary<string, string>()
        {
            {"LEGAL", "https://legal.example/notice"},
            {"PRIVACY", "https://legal.example/privacy"},
            {"TOS", "https://legal.example/terms"},
        };

        /// <summary>
        /// Measures system info collection from the start of CompileFeedbackLogs until collection
        /// completes; its elapsed time is sent with each submission.
        /// </summary>
        private readonly Stopwatch _systemInfoCollectionStopwatch = new Stopwatch();

        /// <summary>
        /// Path of the current temporary log folder. It is swapped atomically so that the previous
        /// folder can be deleted in the background.
        /// </summary>
        private string _logTempDirPath;
        /// <summary>
        /// Non-null from the start of collection until Clear, and also the guard that stops a
        /// second collection in the same session.
        /// </summary>
        private SessionDependentOutput _sessionDependentOutput;
        private bool _isLogCollectionComplete;
        private TimeSpan _logCollectionTimeout;
        private RelayCommand _submitCommand;
        private string _description;
        private List<Inline> _includeSystemInfoLabel;
        /// <summary>
        /// Replaced by Clear for each session; running collections compare against it to tell
        /// whether they still belong to the current session.
        /// </summary>
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private bool _timedOut;
        private bool _includeSystemInformation;
        /// <summary>
        /// Registration of the timeout callback for the current session; Clear disposes it.
        /// </summary>
        private CancellationTokenRegistration _cancellationTokenRegistration;
        private LaunchFeedbackRequestData _request;

        /// <summary>
        /// False while no request is set, so a cleared model shows the normal form.
        /// </summary>
        public bool FasterFeedbackEnabled => _request?.FeedbackEntryPoint == Hpe.Shared.V1.FeedbackEntryPoint.RuntimeFaster;

        public FeedbackViewModel(
            IFeedbackUploader feedbackUploader,
            Dispatcher dispatcher,
            List<LogFilesCollectors.ILogFilesCollector> logFilesCollectors,
            IIoOperations ioOperations,
            IFeedbackViewModelProperties properties,
            ISimpleRecorder recorderRef)
        {
            _feedbackUploader = Require.NotNull(feedbackUploader);
            _dispatcher = Require.NotNull(dispatcher);
            _logFilesCollectors = Require.NotNull(logFilesCollectors);
            _ioOperations = Require.NotNull(ioOperations);
            _properties = properties;
            _recorderRef = Require.NotNull(recorderRef);
            IncludeSystemInformation = true;
            // The log folder is not known yet at construction, so its missing link is expected
            // here and is not warned about.
            var skipInitializeKeys = new HashSet<string> { LogDirKey };
            LegalDisclaimer = ParseResourceToInlines(Resources.FeedbackDisclaimer, skipInitializeKeys);
            IncludeSystemInfoLabel = ParseResourceToInlines(
                FasterFeedbackEnabled ? Resources.FeedbackSendAdditionalSystemInfoLabel : Resources.FeedbackSendSystemInfoLabel,
                skipInitializeKeys
            );
        }

        public Style Header3Style { get; set; }

        public Style Header6Style { get; set; }

        /// <summary>
        /// Runs each collector's Initialize on the thread pool in parallel. The returned task
        /// completes when all of them finish and faults if any of them throws.
        /// </summary>
        public Task InitializeAsync()
        {
            // Call LogFilesCollectors' Initialize method in tasks
            return Task.WhenAll(_logFilesCollectors.Select(logFilesCollector => Task.Run(logFilesCollector.Initialize)));
        }

        public void Dispose()
        {
            // Clear deletes the temporary folder and cancels any running collection before the
            // collectors are disposed.
            Clear();
            foreach (var logFilesCollector in _logFilesCollectors)
            {
                logFilesCollector.Dispose();
            }
        }

        /// <summary>
        /// Created on first use. The command parameter must be the feedback window, because Submit
        /// casts it to Window and closes it.
        /// </summary>
        public RelayCommand SubmitCommand =>
            _submitCommand ??=
                new RelayCommand(
                    param => { Submit((Window)param); },
                    () => CanSubmit());

        public string Description
        {
            get
            {
                return _description;
            }

            set
            {
                // A real change re-evaluates CanSubmit, since an empty or whitespace description
                // blocks submitting.
                if (SetProperty(ref _description, value))
                {
                    SubmitCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string FeedbackWindowTitle => FasterFeedbackEnabled
            ? Resources.FeedbackPerformanceWindowTitle
            : _properties.WindowTitle;

        public Style HeadlineStyle => FasterFeedbackEnabled
            ? Header6Style
            : Header3Style;

        public List<Inline> LegalDisclaimer { get; }

        public List<Inline> IncludeSystemInfoLabel
        {
            get
            {
                return _includeSystemInfoLabel;
            }

            set
            {
                SetProperty(ref _includeSystemInfoLabel, value);
            }
        }

        /// <summary>
        /// Points the LOGDIR link at the given folder and rebuilds the label without the skip set.
        /// An empty folder path therefore logs a missing-key warning and is shown as plain text.
        /// </summary>
        private void SetupLogDir(string logDir)
        {
            _linkDictionary[LogDirKey] = logDir;

            IncludeSystemInfoLabel = ParseResourceToInlines(
                FasterFeedbackEnabled ? Resources.FeedbackSendAdditionalSystemInfoLabel : Resources.FeedbackSendSystemInfoLabel
            );
        }

        public bool IsLogCollectionComplete
        {
            get
            {
                return _isLogCollectionComplete;
            }

            set
            {
                // Runs only on a real change. The setter can be called from thread-pool code, so
                // the command update is sent to the dispatcher with a blocking Invoke.
                if (SetProperty(ref _isLogCollectionComplete, value))
                {
                    if (value)
                    {
                        // Freezes the measured collection time when collection ends, whether it
                        // finished normally or timed out.
                        _systemInfoCollectionStopwatch.Stop();
                    }

                    _dispatcher.Invoke(() =>
                    {
                        SubmitCommand.RaiseCanExecuteChanged();
                    });
                    OnPropertyChanged(nameof(IsSpinnerVisible));
                    OnPropertyChanged(nameof(IsSystemInfoCheckboxVisible));
                }
            }
        }

        /// <summary>
        /// In faster mode neither property depends on log collection: the spinner stays hidden and
        /// the checkbox stays shown.
        /// </summary>
        public bool IsSpinnerVisible => !FasterFeedbackEnabled && !_isLogCollectionComplete;

        public bool IsSystemInfoCheckboxVisible => FasterFeedbackEnabled || _isLogCollectionComplete;

        private bool TimedOut
        {
            get
            {
                return _timedOut;
            }

            set
            {
                // Any change, including the reset to false in Clear, sets IsLogCollectionComplete
                // to true.
                if (SetProperty(ref _timedOut, value))
                {
                    // The warning and the timeout event fire only when the timeout comes before
                    // normal completion.
                    if (value && !IsLogCollectionComplete)
                    {
                        _log.Warn($"Log collection timed out!");
                        _recorderRef.LogInstantEvent(_properties.LogsCollectionTimeoutEventCode);
                    }

                    IsLogCollectionComplete = true;
                }
            }
        }

        public bool IncludeSystemInformation
        {
            get
            {
                return _includeSystemInformation;
            }

            set
            {
                SetProperty(ref _includeSystemInformation, value);
            }
        }

        /// <summary>
        /// Raises change notices for every property derived from FasterFeedbackEnabled and rebuilds
        /// the label, because the entry point chooses the label text. Collectors read _request only
        /// when their tasks start.
        /// </summary>
        public void SetRequest(LaunchFeedbackRequestData request)
        {
            _request = request;
            OnPropertyChanged(nameof(FeedbackWindowTitle));
            OnPropertyChanged(nameof(HeadlineStyle));
            OnPropertyChanged(nameof(IsSpinnerVisible));
            OnPropertyChanged(nameof(IsSystemInfoCheckboxVisible));
            SetupLogDir(_linkDictionary.TryGetValue(LogDirKey, out var val) ? val : string.Empty);
            SubmitCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Everything is read before window.Close(), because closing the window runs Clear, which
        /// nulls the description, the request and the collected output.
        /// </summary>
        private void Submit(Window window)
        {
            var feedbackRequest = new UploadFeedbackRequest
            {
                UserFeedbackMessage = Description,
                CollectionInfo = new CollectionInfo
                {
                    IncludeSystemInfo = IncludeSystemInformation,
                    TimedOut = TimedOut,
                    SystemInfoCollectionDuration = new Google.Protobuf.WellKnownTypes.Duration
                    {
                        Seconds = (long)_systemInfoCollectionStopwatch.Elapsed.TotalSeconds,
                        Nanos = _systemInfoCollectionStopwatch.Elapsed.Milliseconds * 1_000_000,
                    },
                },
            };

            // System data is attached only when the checkbox is on and collection has started. In
            // faster mode the data may still be partly filled.
            if (IncludeSystemInformation && _sessionDependentOutput != null)
            {
                // These shouldn't be null here since _sessionDependentOutput is not null
                feedbackRequest.SystemInfo = _sessionDependentOutput?.SystemInfo;
                feedbackRequest.SessionInfo = _sessionDependentOutput?.SessionInfo;
                feedbackRequest.MiniBugReport = _sessionDependentOutput?.MiniBugReportInfo;
            }

            // A survey context is added only when the launch came with a non-empty survey session
            // id.
            if (!string.IsNullOrEmpty(_request?.PostGameSurveySessionId))
            {
                feedbackRequest.SurveyContext = new SurveyContext
                {
                    HatsSessionId = _request.PostGameSurveySessionId,
                    PostGameSurveyContext = new PostGameSurveyContext
                    {
                        PackageName = _request.PostGameSurveyPackageName,
                    },
                };
            }

            feedbackRequest.FeedbackSource = _properties.FeedbackSource;

            window.Close();
            // The upload runs in the background after the window has closed.
            BackgroundOperations.Add(Task.Run(async () =>
                {
                    // Stays 0 when the upload fails, so a failed submission is recorded with a
                    // zero size metric.
                    var uploadedSize = 0;
                    RecordDetails details = null;
                    if (await _feedbackUploader.UploadFeedbackAsync(feedbackRequest))
                    {
                        // Sizes are in bytes and are converted by integer division. For example, a
                        // 150000-byte request is recorded as 146 KB.
                        uploadedSize = feedbackRequest.CalculateSize();

                        // Trace details are recorded only after a successful upload whose session
                        // info carries trace data.
                        if (feedbackRequest.SessionInfo?.PerfettoTrace?.HasTraceData == true)
                        {
                            var traceDataSizeInBytes = feedbackRequest.SessionInfo.PerfettoTrace.CalculateSize();
                            details = new RecordDetails
                            {
                                FeedbackSubmissionDetails = new FeedbackSubmissionDetails
                                {
                                    IsTraceDataAttached = true,
                                    TraceSizeInKb = traceDataSizeInBytes / 1024,
                                },
                            };
                        }
                    }

                    _recorderRef.LogInstantEventWithMetric(_properties.FeedbackSubmittedEventCode, uploadedSize / 1024, details);
                }
            ));
        }

        /// <summary>
        /// Faster mode allows submitting before the logs finish; otherwise collection must have
        /// completed or timed out.
        /// </summary>
        private bool CanSubmit()
        {
            return !string.IsNullOrWhiteSpace(Description)
                   && (FasterFeedbackEnabled || IsLogCollectionComplete);
        }

        /// <summary>
        /// Splits resource text into plain runs and hyperlinks. For example, "Read
        /// {BEGIN_LINK_TOS}terms{END_LINK_TOS}." becomes the run "Read ", a link "terms" to the TOS
        /// target, and the run ".". Keys in uninitializedKeys that have no target become plain text
        /// without a warning.
        /// </summary>
        private List<Inline> ParseResourceToInlines(string rawText, HashSet<string> uninitializedKeys = null)
        {
            var output = new List<Inline>();
            var match = Regex.Match(rawText, BeginLink);
            var previousEndIndex = 0;
            // The index of the dot in the pattern equals the length of the literal prefix that
            // comes before the key.
            var keySubStrStart = BeginLink.IndexOf('.');
            for (; match.Success; match = match.NextMatch())
            {
                // Adds the text between the end of the previous tag and this opening tag.
                output.Add(new Run(rawText.Substring(previousEndIndex, match.Index - previousEndIndex)));
                previousEndIndex = match.Index + match.Length;
                var key = match.Value.Substring(keySubStrStart, match.Value.IndexOf('}') - keySubStrStart);

                var endTag = EndLink.Replace("{key}", key);
                // The closing tag is searched for from the start of the text. A result of -1, or a
                // position before this opening tag, counts as missing.
                var endTagIndex = rawText.IndexOf(endTag, StringComparison.Ordinal);
                if (endTagIndex < previousEndIndex)
                {
                    _log.Warn($"Failed to find closing tag {endTag}");
                    // The opening tag is dropped, and the text after it is added as ordinary text
                    // by the next run.
                    continue;
                }

                var linkText = rawText.Substring(previousEndIndex, endTagIndex - previousEndIndex);
                if (!_linkDictionary.TryGetValue(key, out var url) || string.IsNullOrEmpty(url))
                {
                    if (uninitializedKeys?.Contains(key) != true)
                    {
                        _log.Warn($"Did not find link key {key}");
                    }
                    output.Add(new Run(linkText));
                }
                else
                {
                    // The target must parse as an absolute URI or an absolute file path, or the
                    // Uri constructor throws.
                    var hyperlink = new Hyperlink
                    {
                        NavigateUri = new Uri(url)
                    };
                    hyperlink.Inlines.Add(linkText);
                    hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                    // Gives screen readers a name built from a resource pattern, with the link
                    // text in place of {LINK_TITLE}.
                    AutomationProperties.SetName(hyperlink, Resources.LinkThatOpensInNewWindow.Replace("{LINK_TITLE}", linkText));
                    output.Add(hyperlink);
                }

                // Continues after the closing tag, so the link text is not repeated in the next
                // plain run.
                previousEndIndex = endTagIndex + endTag.Length;
            }

            // The trailing text is always added, so text without any tags yields a single run.
            output.Add(new Run(rawText.Substring(previousEndIndex, rawText.Length - previousEndIndex)));
            return output;
        }

        /// <summary>
        /// Resets the model for a new session; the window calls it on every close, and Dispose
        /// calls it as well.
        /// </summary>
        public void Clear()
        {
            Description = null;
            IncludeSystemInformation = true;
            // TimedOut must be reset before IsLogCollectionComplete, because the TimedOut setter
            // marks collection complete.
            TimedOut = false;
            IsLogCollectionComplete = false;
            _sessionDependentOutput = null;
            _request = null;
            _systemInfoCollectionStopwatch.Reset();
            // Unregisters the timeout callback before the token source is swapped, cancelled and
            // disposed, so neither an old timeout nor the cancel can mark the new session.
            _cancellationTokenRegistration.Dispose();
            // Forgets the temporary folder and deletes it in the background; the LOGDIR link keeps
            // its last value.
            CleanAndReplaceTmpLogDir(null);
            // The swap happens before the cancel, so running collections that compare against
            // _tokenSource see the new source and leave its session alone.
            var oldTokenSource = Interlocked.Exchange(ref _tokenSource, new CancellationTokenSource());
            oldTokenSource.Cancel();
            oldTokenSource.Dispose();
            OnPropertyChanged(nameof(FeedbackWindowTitle));
            OnPropertyChanged(nameof(HeadlineStyle));
            OnPropertyChanged(nameof(IsSpinnerVisible));
            OnPropertyChanged(nameof(IsSystemInfoCheckboxVisible));
            // Rebuilds the label for the cleared request, which is no longer in faster mode.
            SetupLogDir(_linkDictionary.TryGetValue(LogDirKey, out var val) ? val : string.Empty);
            SubmitCommand.RaiseCanExecuteChanged();
        }

        private void CleanAndReplaceTmpLogDir(string newLogDirPath)
        {
            // The atomic exchange hands each old folder path to exactly one caller, so each folder
            // is scheduled for deletion once.
            var oldLogTempDirPath = Interlocked.Exchange(ref _logTempDirPath, newLogDirPath);
            if (string.IsNullOrEmpty(oldLogTempDirPath))
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    // Deletes the folder recursively on the thread pool; failures are only logged.
                    _ioOperations.DeleteDirectory(oldLogTempDirPath, true);
                }
                catch (Exception e)
                {
                    _log.Warn($"failed to clear log tmpdir: {e}");
                }
            });
        }

        public void CompileFeedbackLogs()
        {
            // The window calls this on every activation, and only the first call after Clear
            // starts a collection.
            if (_sessionDependentOutput != null)
            {
                return;
            }

            // The timeout is given in milliseconds; for example, 30000 gives 30 seconds.
            _logCollectionTimeout = TimeSpan.FromMilliseconds(_properties.SystemInfoCollectionTimeoutMs);
            var output = new SessionDependentOutput(_properties.WindowsOsVersion);
            _sessionDependentOutput = output;

            _systemInfoCollectionStopwatch.Start();
            // If the timeout cancels the token before the collectors finish, this callback marks
            // the session as timed out, which also marks collection complete.
            _cancellationTokenRegistration = _tokenSource.Token.Register(() =>
            {
                if (!IsLogCollectionComplete)
                {
                    TimedOut = true;
                }
            });
            _tokenSource.CancelAfter(_logCollectionTimeout);
            var cancellationToken = _tokenSource.Token;

            _log.Info($"Collecting local logs...");
            var logDirName = Path.GetRandomFileName();
            var logDirPath = Path.Combine(Path.GetTempPath(), logDirName);
            // Draws another random name while a file of that name already exists in the temp
            // folder.
            while (File.Exists(logDirPath))
            {
                logDirName = Path.GetRandomFileName();
                logDirPath = Path.Combine(Path.GetTempPath(), logDirName);
            }

            // The label link is pointed at the folder before the folder is created.
            SetupLogDir(logDirPath);
            DirectoryInfo logDirectory;
            // Create dir for all the per-collector dirs
            try
            {
                logDirectory = Directory.CreateDirectory(logDirPath);
            }
            catch (Exception e)
            {
                _log.Error($"Error creating dir {logDirPath} [{e}]");
                // If the folder cannot be created, no collectors run, but the registered timeout
                // still fires later and marks collection complete.
                return;
            }
            // Records the new folder and schedules deletion of any previous one.
            CleanAndReplaceTmpLogDir(logDirPath);

            // The Select is lazy, so collectors start only when Task.WhenAll enumerates it in
            // CollectAllOutputAsync. Each collector's failure or cancellation is logged and
            // swallowed, so one collector cannot fail the whole set.
            var collectionTasks = _logFilesCollectors.Select(async logFilesCollector =>
            {
                try
                {
                    await Task.Run(() =>
                    {
                        return logFilesCollector.CollectOutputAsync(_request, logDirectory, output, cancellationToken);
                    }, cancellationToken);
                }
                catch (OperationCanceledException e)
                {
                    _log.Warn($"Log collection cancelled for {logFilesCollector.GetType()}: {e:full}");
                }
                catch (Exception e)
                {
                    _log.Error($"Unable to collect logs for {logFilesCollector.GetType()}: {e:full}");
                }
            });
            // Not awaited: it runs synchronously up to its first await, which starts the
            // collectors, and this method returns while they run.
            CollectAllOutputAsync(collectionTasks);
        }

        private async Task CollectAllOutputAsync(IEnumerable<Task> collectionTasks)
        {
            // A run that Clear has cancelled or outlived leaves the next session's state alone.
            var tokenSource = _tokenSource;
            try
            {
                // WaitAsync stops waiting when the token is cancelled, whether by the timeout or
                // by Clear, even if collectors are still running.
                await Task.WhenAll(collectionTasks).WaitAsync(tokenSource.Token);
                if (tokenSource == _tokenSource)
                {
                    IsLogCollectionComplete = true;
                }
            }
            catch (OperationCanceledException)
            {
                if (tokenSource == _tokenSource)
                {
                    // The callback registered in CompileFeedbackLogs may already have set this;
                    // setting it again changes nothing.
                    TimedOut = true;
                }
            }
        }

        private static void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Opens the target through the shell with its default handler.
                Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _log.Error($"Error in hyperlink navigation [{ex}]; Url={e.Uri}");
            }
        }
    }
}
