/*
 * Thin layer over slot storage. LockAndLoadSlot returns a context that defers loading until first
 * use, and SaveAndReleaseSlot writes a slot back under its numeric id as text.
 */
using Sitecore.Diagnostics;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.Data;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing
{
    public class SlotsManager
    {
        private readonly ISlotsStorage slotsStorage;

        public SlotsManager(ISlotsStorage slotsStorage)
        {
            this.slotsStorage = slotsStorage;
        }

        /// <summary>
        /// No storage call happens here; the lock is taken when the context's QueueSlot is first
        /// read.
        /// </summary>
        public virtual QueueSlotContext LockAndLoadSlot(string id)
        {
            return new QueueSlotContext(this.slotsStorage, id);
        }

        public virtual void SaveAndReleaseSlot(int id, QueueSlot slot)
        {
            Assert.ArgumentNotNull(slot, nameof(slot));

            this.slotsStorage.SaveAndReleaseSlot(id.ToString(), slot);
        }
    }
}
