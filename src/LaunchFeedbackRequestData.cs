/*
 * Init-only data for one feedback launch; its entry point decides whether the view model runs in
 * faster mode.
 */
using Google.Hpe.Shared.V1;

namespace Google.Play.Games.Feedback
{
    public class LaunchFeedbackRequestData
    {
        public string LastLaunchedDevPackage { get; init; }

        public string PostGameSurveySessionId { get; init; }
        public string PostGameSurveyPackageName { get; init; }
        public FeedbackEntryPoint FeedbackEntryPoint { get; init; }
    }
}
