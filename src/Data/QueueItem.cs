/*
 * Queue entry for one contact: its id, when processing is due, and the last request time used to
 * decide re-queuing.
 */
using System;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Data
{
    [Serializable]
    public class QueueItem
    {
        public QueueItem(Guid contactSessionId, DateTime dueTime, DateTime lastRequestTime)
        {
            this.LastRequestTime = lastRequestTime;
            this.DueTime = dueTime;
            this.ContactSessionId = contactSessionId;
        }

        public Guid ContactSessionId { get; private set; }

        /// <summary>
        /// Settable so LockDueItemsForProcessing can push it forward while the item is handed out.
        /// </summary>
        public DateTime DueTime { get; set; }

        public DateTime LastRequestTime { get; set; }
    }
}
