/*
 * Commit-session pipeline step that removes the committed session's contact from the live-session
 * timeout queue; sessions without a contact are ignored.
 */
using Sitecore.Analytics.Pipelines.CommitSession;
using Sitecore.Diagnostics;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Pipelines.CommitSession
{
    public class RemoveContactFromAutomationLiveSessionQueue : CommitSessionProcessor
    {
        private readonly AutomationLiveSessionManager automationLiveSessionManager;

        public RemoveContactFromAutomationLiveSessionQueue([NotNull] AutomationLiveSessionManager automationLiveSessionManager)
        {
            Assert.ArgumentNotNull(automationLiveSessionManager, nameof(automationLiveSessionManager));

            this.automationLiveSessionManager = automationLiveSessionManager;
        }

        public override void Process(CommitSessionPipelineArgs args)
        {
            var contact = args.Session?.Contact;

            if (contact != null)
            {
                // The Boolean result is ignored, so a contact with no queue item, or a missing
                // slot, is a no-op here.
                this.automationLiveSessionManager.RemoveFromQueue(contact);
            }
        }
    }
}
