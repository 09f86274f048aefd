/*
 * End-analytics pipeline step that queues the current tracker contact when one of its automation
 * states wakes before the session would time out. It records now as the last request time, which
 * ProcessContact later compares with the session timeout to decide re-queuing.
 */
using Sitecore.Analytics;
using Sitecore.Analytics.Tracking;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using System;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Pipelines.EndAnalytics
{
    public class EnsureContactIsAddedToAutomationLiveSessionQueue
    {
        private readonly SessionStateSettingsReader sessionStateSettingsReader;
        private readonly AutomationLiveSessionManager automationLiveSessionManager;

        public EnsureContactIsAddedToAutomationLiveSessionQueue(
            [NotNull] AutomationLiveSessionManager automationLiveSessionManager,
            [NotNull] SessionStateSettingsReader sessionStateSettingsReader)
        {
            Assert.ArgumentNotNull(automationLiveSessionManager, nameof(automationLiveSessionManager));
            Assert.ArgumentNotNull(sessionStateSettingsReader, nameof(sessionStateSettingsReader));

            this.automationLiveSessionManager = automationLiveSessionManager;
            this.sessionStateSettingsReader = sessionStateSettingsReader;
        }

        /// <summary>
        /// Does nothing without a tracker session; whether to queue is left to
        /// AddToQueueIfNecessary.
        /// </summary>
        public virtual void Process(PipelineArgs args)
        {
            var contact = this.GetCurrentContact();
            if (contact == null)
            {
                return;
            }

            this.automationLiveSessionManager.AddToQueueIfNecessary(contact, this.sessionStateSettingsReader.Timeout, DateTime.UtcNow);
        }

        /// <summary>
        /// Returns a contact only when both the tracker and its session exist.
        /// </summary>
        protected internal virtual Contact GetCurrentContact()
        {
            if (Tracker.Current != null && Tracker.Current.Session != null)
            {
                return Tracker.Current.Contact;
            }

            return null;
        }
    }
}
