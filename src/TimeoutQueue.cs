/*
 * Contract for a queue of contact items that are upserted or removed by contact id;
 * ProcessingTimeoutQueue implements it over slots.
 */
using Sitecore.EngagementAutomation.LiveSessionAgent.Data;
using System;

namespace Sitecore.EngagementAutomation.LiveSessionAgent
{
    public abstract class TimeoutQueue
    {
        public abstract bool Remove(Guid contactSessionId);

        public abstract void Upsert(QueueItem item);
    }
}
