/*
 * The engagement window, with engagements that the service stand-in delivers when a usage value
 * triggers them.
 */
using System;
using Xunit;

namespace NationalInstruments.UDC.Engagement.Tests
{
    /// <summary>
    /// Each test builds its own Helper through Session, and disposing it kills the stub process and
    /// ends the context, so published engagements, sessions and the stub's record of deliveries do
    /// not carry over from one test to the next.
    /// </summary>
    public class EngagementWindowTests
    {
        [Fact]
        public void ADeliveredEngagementIsActiveAndShownTitledByTheProduct()
        {
            using (var helper = Session())
            {
                Assert.False(helper.HasActiveEngagement());
                // Before any usage value is logged the stub has nothing to deliver, so
                // ShowEngagement answers with this message instead of showing a window.
                Assert.Equal("No engagement to show.", helper.Client.ShowEngagement(new ServiceRequest()).Message);

                Deliver(helper);
                // The title is checked against the ProductName and ProductVersion that
                // Helper.CreateSession sends ("Foo" and "2.1"), and the control size against the
                // 400 by 300 that Session publishes.
                Assert.Equal("Foo 2.1", helper.Context.EngagementForm.Text);
                Assert.Equal(400, helper.Context.EngagementForm.EngagementControl.Width);
                Assert.Equal(300, helper.Context.EngagementForm.EngagementControl.Height);
            }
        }

        [Fact]
        public void HideEngagementHidesTheWindowAndShowEngagementShowsItAgain()
        {
            using (var helper = Session())
            {
                Deliver(helper);
                Assert.True(helper.Client.HideEngagement(new ServiceRequest()).Success);
                // Polled with Until rather than asserted at once, so the test allows the hide up
                // to ten seconds to take effect.
                Helper.Until(() => !helper.HasActiveEngagement());

                Assert.True(helper.Client.ShowEngagement(new ServiceRequest()).Success);
                Helper.Until(helper.HasActiveEngagement);
            }
        }

        [Fact]
        public void ASuppressedEngagementIsHeldAndDismissedWhenUnsuppressed()
        {
            using (var helper = Session())
            {
                Assert.True(helper.Client.SuppressEngagement(new ServiceRequest()).Success);
                Assert.True(helper.Client.IsSuppressingEngagement(new ServiceRequest()).IsSuppressingEngagement);
                helper.LogUsageData("OpenedVI");
                // The control holds the engagement while the helper reports none active: the test
                // expects a suppressed engagement to be kept by the control but not counted as
                // shown.
                Assert.True(helper.Context.EngagementForm.EngagementControl.HasActiveEngagement());
                Assert.False(helper.HasActiveEngagement());
                Assert.Equal("Cannot show engagement that was suppressed.", helper.Client.ShowEngagement(new ServiceRequest()).Message);

                Assert.True(helper.Client.UnsuppressEngagement(new ServiceRequest()).Success);
                Assert.False(helper.Client.IsSuppressingEngagement(new ServiceRequest()).IsSuppressingEngagement);
                // Unsuppressing is expected to dismiss the held engagement with the service; the
                // stub prints each dismiss with its body, and the first engagement published to a
                // fresh stub gets id 1.
                helper.WaitForStub("\"engagementId\":1");
                Assert.Equal("No engagement to show.", helper.Client.ShowEngagement(new ServiceRequest()).Message);
            }
        }

        [Fact]
        public void DismissEngagementHidesTheWindowAndTellsTheService()
        {
            using (var helper = Session())
            {
                Deliver(helper);
                Assert.True(helper.Client.DismissEngagement(new ServiceRequest()).Success);
                helper.WaitForStub("\"engagementId\":1");
                Helper.Until(() => !helper.Context.EngagementForm.Visible);
                Assert.False(helper.Context.EngagementForm.EngagementControl.HasActiveEngagement());
            }
        }

        [Fact]
        public void AWindowClosedByThePersonIsDismissedAndReplaced()
        {
            using (var helper = Session())
            {
                Deliver(helper);
                var closed = helper.Context.EngagementForm;
                // Close must run on the thread that owns the form, so it is marshalled with
                // Invoke; this acts as the person closing the window.
                closed.Invoke((Action)closed.Close);
                helper.WaitForStub("\"engagementId\":1");
                Assert.NotSame(closed, helper.Context.EngagementForm);

                // A second engagement with another trigger is needed because the stub delivers
                // each engagement at most once per user, so logging OpenedVI again would deliver
                // nothing to the replacement window.
                helper.Publish("SavedVI", 500, 200);
                helper.LogUsageData("SavedVI");
                Helper.Until(helper.HasActiveEngagement);
            }
        }

        private static Helper Session()
        {
            // The order matters: the stub must be listening before CreateSession reaches it, and
            // StartContext must finish Connect before Client can be used.
            var helper = new Helper().StartStub().StartContext();
            helper.CreateSession();
            // Publishing after CreateSession still works, since the stub only looks up engagements
            // when a usage value arrives.
            helper.Publish("OpenedVI", 400, 300);
            return helper;
        }

        private static void Deliver(Helper helper)
        {
            Assert.True(helper.LogUsageData("OpenedVI").Success);
            Helper.Until(helper.HasActiveEngagement);
        }
    }
}
