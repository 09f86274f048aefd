/*
 * Timeout queue spread over a fixed set of slots. Each contact id hashes to one slot, and every
 * access locks and loads that slot through SlotsManager; disposing the slot context saves and
 * releases it. Upsert and Remove touch only the contact's own slot. GetExpiredItems walks the
 * slots in the strategy's rotating order, giving each an equal share of the time budget. It locks
 * due items in batches, pushes their stored due time forward by the budget so they are not handed
 * out again within that window, and lazily yields copies.
 */
using Sitecore.Diagnostics;
using Sitecore.EngagementAutomation.LiveSessionAgent.Data;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.Data;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.PerformanceCounters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing
{
    public class ProcessingTimeoutQueue : TimeoutQueue
    {
        /// <summary>
        /// Batch size: at most this many items are taken between two loads of a slot.
        /// </summary>
        private const int DefaultMaxAmountOfItemsToLockForProcessing = 8;

        private readonly SlotAllocationStrategy slotAllocationStrategy;
        private readonly SlotsManager slotsManager;

        /// <summary>
        /// One slot by default, so every contact maps to slot 0 and that slot gets the whole
        /// budget.
        /// </summary>
        public ProcessingTimeoutQueue(SlotsManager slotsManager) : this(slotsManager, 1)
        {
            Assert.ArgumentNotNull(slotsManager, nameof(slotsManager));
        }

        public ProcessingTimeoutQueue(SlotsManager slotsManager, int numberOfSlots) : this(slotsManager, new SlotAllocationStrategy(numberOfSlots))
        {
            Assert.ArgumentNotNull(slotsManager, nameof(slotsManager));
        }

        public ProcessingTimeoutQueue(SlotsManager slotsManager, SlotAllocationStrategy slotAllocationStrategy)
        {
            Assert.ArgumentNotNull(slotsManager, nameof(slotsManager));
            Assert.ArgumentNotNull(slotAllocationStrategy, nameof(slotAllocationStrategy));

            this.slotsManager = slotsManager;
            this.slotAllocationStrategy = slotAllocationStrategy;
            this.MaxAmountOfItemsToLockForProcessing = DefaultMaxAmountOfItemsToLockForProcessing;
        }

        public int MaxAmountOfItemsToLockForProcessing { get; set; }

        public virtual IEnumerable<QueueItem> GetExpiredItems(DateTime cutOffDateTime, TimeSpan maxDuration, CancellationToken? cancellationToken)
        {
            using (new OperationStopwatch(Counters.QueueGetItemsForProcessing, precision: 1000)) //milliseconds
            {
                // Example: a 15-second budget over 3 slots gives each slot 5 seconds.
                var maxDurationPerSlot = TimeSpan.FromMilliseconds(maxDuration.TotalMilliseconds / this.slotAllocationStrategy.NumberOfSlots);

                for (var i = 0; i < this.slotAllocationStrategy.NumberOfSlots; i++)
                {
                    if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested)
	                {
                        break;
	                }

                    var slotProcessingStart = DateTime.UtcNow;
                    // Slots come from the strategy's rotation, not the loop index, so successive
                    // runs start at different slots.
                    var slotId = this.slotAllocationStrategy.PickSlotForProcessing();

                    // Batches keep coming from the same slot until it has no due items, its time
                    // share is used up, or cancellation is requested.
                    while (this.CanContinueProcessingSlot(cancellationToken, slotProcessingStart, maxDurationPerSlot))
                    {
                        // The slot lock is held only inside this call, so the batch is yielded
                        // after the slot is saved and released; maxDuration doubles as the lock
                        // window.
                        var itemsToReturn = this.LockDueItemsForProcessing(slotId, cutOffDateTime, this.MaxAmountOfItemsToLockForProcessing, maxDuration);

                        if (itemsToReturn == null || itemsToReturn.Count == 0)
                        {
                            break;
                        }

                        foreach (var item in itemsToReturn)
                        {
                            // Items left in a batch when time runs out are not yielded. They keep
                            // their pushed-forward due time and become eligible again only after
                            // the lock window.
                            if (!this.CanContinueProcessingSlot(cancellationToken, slotProcessingStart, maxDurationPerSlot))
                            {
                                break;
                            }

                            // Lazy yielding means a caller that stops enumerating leaves the
                            // remaining slots untouched.
                            yield return item;
                        }
                    }
                }
            }
        }

        public override bool Remove(Guid contactSessionId)
        {
            using (new OperationStopwatch(Counters.QueueItemsRemove, precision: 1000)) //milliseconds
            {
                var slotId = this.slotAllocationStrategy.GetSlotId(contactSessionId);

                // Disposing the context writes the loaded slot back and releases its lock,
                // including after the early return below when no item matched.
                using (var slotContext = this.slotsManager.LockAndLoadSlot(slotId.ToString()))
                {
                    // A missing slot returns false here, whereas Upsert throws.
                    if (slotContext.QueueSlot == null)
                    {
                        return false;
                    }

                    var existingItem = slotContext.QueueSlot.Items.FirstOrDefault(i => i.ContactSessionId == contactSessionId);

                    if (existingItem == null)
                    {
                        return false;
                    }

                    return slotContext.QueueSlot.Items.Remove(existingItem);
                }
            }
        }

        public override void Upsert(QueueItem item)
        {
            Assert.ArgumentNotNull(item, nameof(item));

            using (new OperationStopwatch(Counters.QueueItemsUpsert, precision: 1000)) //milliseconds
            {
                var slotId = this.slotAllocationStrategy.GetSlotId(item.ContactSessionId);

                using (var slotContext = this.slotsManager.LockAndLoadSlot(slotId.ToString()))
                {
                    if (slotContext.QueueSlot == null)
                    {
                        throw new Exception("Cannot upsert item, slot doesn't exist");
                    }

                    // At most one item per contact is kept: an existing one is replaced wholesale
                    // by the new item.
                    var existingItem = slotContext.QueueSlot.Items.FirstOrDefault(i => i.ContactSessionId == item.ContactSessionId);

                    if (existingItem != null)
                    {
                        slotContext.QueueSlot.Items.Remove(existingItem);
                    }

                    slotContext.QueueSlot.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Takes up to maxAmountOfItemsToLock items due at or before the cut-off, in list order,
        /// and returns copies with their original due time. Each stored due time becomes
        /// cutOffDateTime + lockDuration and is persisted when the context is disposed. For
        /// example, a 12:00:00 cut-off with a 15-second lock moves each item taken to 12:00:15.
        /// </summary>
        protected virtual List<QueueItem> LockDueItemsForProcessing(int slotId, DateTime cutOffDateTime, int maxAmountOfItemsToLock, TimeSpan lockDuration)
        {
            var clonedItems = new List<QueueItem>();

            using (var slotContext = this.slotsManager.LockAndLoadSlot(slotId.ToString(CultureInfo.InvariantCulture)))
            {
                if (slotContext.QueueSlot != null)
                {
                    var possiblyDueItems = slotContext.QueueSlot.Items
                        .Where(item => item.DueTime <= cutOffDateTime)
                        .Take(maxAmountOfItemsToLock)
                        .ToList();

                    var updatedDueTime = cutOffDateTime + lockDuration;

                    foreach (var possiblyDueItem in possiblyDueItems)
                    {
                        // The copy keeps the original due time, which the agent uses to measure
                        // processing delay.
                        clonedItems.Add(new QueueItem(
                                possiblyDueItem.ContactSessionId,
                                possiblyDueItem.DueTime,
                                possiblyDueItem.LastRequestTime));
                        possiblyDueItem.DueTime = updatedDueTime;
                    }
                }
            }

            return clonedItems;
        }

        /// <summary>
        /// False on cancellation or once the slot's time share has elapsed since its processing
        /// started.
        /// </summary>
        protected virtual bool CanContinueProcessingSlot(CancellationToken? cancellationToken, DateTime processingStart, TimeSpan maxDurationPerSlot)
        {
            if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested)
            {
                return false;
            }

            return DateTime.UtcNow - processingStart < maxDurationPerSlot;
        }
    }
}
