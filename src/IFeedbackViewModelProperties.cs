/*
 * Declares the read-only settings a feedback view model exposes: OS version, window title,
 * feedback source, a timeout, log age cutoffs in hours, the report byte budget, and Battlestar
 * event codes recorded for metrics.
 */
namespace Google.Play.Games.Feedback
{
    using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
    using Metrics;

    public interface IFeedbackViewModelProperties
    {
        string WindowsOsVersion { get; }

        string WindowTitle { get; }

        FeedbackSource FeedbackSource { get; }

        long SystemInfoCollectionTimeoutMs { get; }

        long LogfileAgeThresholdHours { get; }

        long InstallerLogfileAgeThresholdHours { get; }

        long ReportSizeThresholdBytes { get; }

        // Metrics.
        BattlestarEventCode LogsCollectionTimeoutEventCode { get; }

        BattlestarEventCode FeedbackSubmittedEventCode { get; }

        BattlestarEventCode FeedbackBackupLogsSkippedSizeLimitReachedEventCode { get; }
    }
}
