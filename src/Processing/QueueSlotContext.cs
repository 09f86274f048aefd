/*
 * Lazily locks and loads one slot from storage on first access to QueueSlot, and saves and
 * releases it on Dispose. If QueueSlot was never read, or the load returned null, Dispose does not
 * touch storage.
 */
using Sitecore.Diagnostics;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.Data;
using System;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing
{
    public class QueueSlotContext : IDisposable
    {
        private readonly string id;
        private readonly ISlotsStorage slotsStorage;

        private QueueSlot queueSlot;

        public QueueSlotContext(ISlotsStorage slotsStorage, string id)
        {
            Assert.ArgumentNotNull(slotsStorage, nameof(slotsStorage));

            this.slotsStorage = slotsStorage;
            this.id = id;
        }

        /// <summary>
        /// The finalizer also calls Dispose, so a context left undisposed still saves and releases
        /// a loaded slot when it is collected.
        /// </summary>
        ~QueueSlotContext()
        {
            this.Dispose();
        }

        public QueueSlot QueueSlot
        {
            get
            {
                if (this.queueSlot == null)
                {
                    this.queueSlot = this.slotsStorage.LockAndLoadSlot(this.id);
                }

                return this.queueSlot;
            }
        }

        public void Dispose()
        {
            if (this.queueSlot == null)
            {
                return;
            }

            this.slotsStorage.SaveAndReleaseSlot(this.id, this.queueSlot);

            // Clearing the field makes a second Dispose, such as the finalizer after an explicit
            // Dispose, a no-op.
            this.queueSlot = null;
        }
    }
}
