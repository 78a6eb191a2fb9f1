using System.Linq;
using Google.Play.Games.Feedback.Properties;
using Xunit;

namespace Google.Play.Games.Feedback.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void Resources_HoldEveryStringWithTheLinkTagsThatTheViewModelParses()
        {
            // Resources properties are static, hence GetValue(null). Every string must be
            // non-blank.
            foreach (var property in typeof(Resources).GetProperties().Where(property => property.PropertyType == typeof(string)))
            {
                Assert.False(string.IsNullOrWhiteSpace((string)property.GetValue(null)), property.Name);
            }

            foreach (var (text, key) in new[]
            {
                (Resources.FeedbackDisclaimer, "LEGAL"),
                (Resources.FeedbackDisclaimer, "PRIVACY"),
                (Resources.FeedbackDisclaimer, "TOS"),
                (Resources.FeedbackSendSystemInfoLabel, "LOGDIR"),
                (Resources.FeedbackSendAdditionalSystemInfoLabel, "LOGDIR"),
            })
            {
                // "{{" is a literal brace. The link text must be non-empty and free of "{".
                Assert.Matches($"{{BEGIN_LINK_{key}}}[^{{]+{{END_LINK_{key}}}", text);
            }

            Assert.Contains("{LINK_TITLE}", Resources.LinkThatOpensInNewWindow);
        }
    }
}
