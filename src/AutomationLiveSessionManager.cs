/*
 * Keeps a contact's timeout-queue entry in step with its automation states. It upserts a single
 * item keyed by contact id that holds the earliest wake-up time, and removes that item by contact
 * id. The pipeline processors and the agent both use it.
 */
using Sitecore.Analytics.Automation.Data;
using Sitecore.Analytics.Tracking;
using Sitecore.Diagnostics;
using Sitecore.EngagementAutomation.LiveSessionAgent.Data;
using System;
using System.Linq;

namespace Sitecore.EngagementAutomation.LiveSessionAgent
{
    public class AutomationLiveSessionManager
    {
        private TimeoutQueue timeoutQueue;

        public AutomationLiveSessionManager(TimeoutQueue timeoutQueue)
        {
            Assert.ArgumentNotNull(timeoutQueue, nameof(timeoutQueue));

            this.timeoutQueue = timeoutQueue;
        }

        public virtual bool AddToQueueIfNecessary(Contact contact, TimeSpan sessionTimeout, DateTime lastRequestTime)
        {
            Assert.ArgumentNotNull(contact, nameof(contact));

            // A contact with no wake-up time on any state gets default(DateTime) here and is not
            // queued.
            var earliestWakeUpTime = AutomationStateManager.Create(contact).GetAutomationStates()
                .Where(state => state.WakeUpDateTime.HasValue)
                .Select(state => state.WakeUpDateTime.Value)
                .OrderBy(wakeUpDateTime => wakeUpDateTime)
                .FirstOrDefault();

            if (earliestWakeUpTime != default(DateTime))
            {
                var sessionTimeoutDateTime = DateTime.UtcNow + sessionTimeout;

                // Only a wake-up before now plus the session timeout is queued. With a 20-minute
                // timeout, a wake-up 30 minutes away returns false, while one 5 minutes away, or
                // already past, is upserted.
                if (earliestWakeUpTime < sessionTimeoutDateTime)
                {
                    var queueItem = new QueueItem(contact.ContactId, earliestWakeUpTime, lastRequestTime);
                    this.timeoutQueue.Upsert(queueItem);

                    return true;
                }
            }

            return false;
        }

        public virtual bool RemoveFromQueue(Contact contact)
        {
            Assert.ArgumentNotNull(contact, nameof(contact));

            return this.timeoutQueue.Remove(contact.ContactId);
        }
    }
}
