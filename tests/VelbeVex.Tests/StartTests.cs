/*
 * Tests the privacy prompt shown at start: accepting is remembered across runs that share one
 * test's data folder, while declining closes the app and the prompt returns on the next run.
 */
using Xunit;

namespace VelbeVex.Tests
{
    public class StartTests : PhoneTest
    {
        [Fact]
        public void AcceptShowsTheAdapterPageAndIsRemembered()
        {
            string first = Run("show", "tap AcceptButton", "quit");
            Assert.Contains("Privacy Policy", first);
            Assert.Contains("Decline & Exit", first);

            string second = Run("show", "quit");
            Assert.DoesNotContain("Privacy Policy", second);
        }

        [Fact]
        public void DeclineClosesTheAppAndAsksAgainNextTime()
        {
            string first = Run("tap RejectButton", "show");
            Assert.Contains("[app closed]", first);
            // Nothing more is shown once the app has closed.
            Assert.DoesNotContain("AcceptButton", first.Substring(first.IndexOf("[app closed]")));

            Assert.Contains("Privacy Policy", Run("show", "quit"));
        }
    }
}
