/*
 * Defines the contract for a disposable collector that asynchronously gathers output for one
 * feedback request into a log directory and into shared session output, given a cancellation
 * token.
 */
namespace Google.Play.Games.Feedback.LogFilesCollectors
{
    using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    public interface ILogFilesCollector : IDisposable
    {
        void Initialize();

        Task CollectOutputAsync(
            LaunchFeedbackRequestData request,
            DirectoryInfo logDirectory,
            SessionDependentOutput sessionDependentOutput,
            CancellationToken cancellationToken);
    }
}
