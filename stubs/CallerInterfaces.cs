// Stands in for the outside metrics and gateway libraries. The library's caller hands in these
// interfaces: only the members that the feedback library calls.
using System.Threading.Tasks;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Play.Games.Metrics
{
    public interface ISimpleRecorder
    {
        void LogInstantEvent(BattlestarEventCode eventCode);

        void LogInstantEventWithMetric(BattlestarEventCode eventCode, int metric, RecordDetails details);
    }
}

namespace Google.Play.Games.Gateway
{
    public interface IFeedbackUploader
    {
        /// <summary>
        /// Returns whether the upload succeeded.
        /// </summary>
        Task<bool> UploadFeedbackAsync(UploadFeedbackRequest request);
    }
}
