/*
 * Maps contact ids to slot numbers and hands out slots for processing in a random order fixed at
 * construction, cycling through all of them.
 */
using Sitecore.Diagnostics;
using System;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing
{
    public class SlotAllocationStrategy
    {
        private readonly int[] slotIndexes;
        private readonly int numberOfSlots;

        private int currentSlotIndex;

        public SlotAllocationStrategy(int numberOfSlots)
        {
            this.numberOfSlots = numberOfSlots;

            this.slotIndexes = new int[numberOfSlots];

            for (int i = 0; i < numberOfSlots; i++)
            {
                this.slotIndexes[i] = i;
            }

            this.Shuffle(this.slotIndexes);
        }

        [UsedImplicitly]
        public SlotAllocationStrategy(string numberOfSlots) : this(int.Parse(numberOfSlots))
        {
            Assert.ArgumentNotNull(numberOfSlots, nameof(numberOfSlots));
        }
        
        public int NumberOfSlots => this.numberOfSlots;
        
        /// <summary>
        /// The remainder is negative for a negative hash, so Math.Abs brings it into
        /// 0..numberOfSlots-1: hash -7 with 3 slots gives -1, then 1.
        /// </summary>
        public virtual int GetSlotId(Guid contactSessionId)
        {
            return Math.Abs(contactSessionId.GetHashCode() % this.numberOfSlots);
        }

        /// <summary>
        /// Advances before reading, so the first pick is shuffled index 1 (index 0 with one slot);
        /// any numberOfSlots consecutive picks return every slot once.
        /// </summary>
        public virtual int PickSlotForProcessing()
        {
            this.currentSlotIndex = (this.currentSlotIndex + 1) % this.numberOfSlots;
            return this.slotIndexes[this.currentSlotIndex];
        }
        private void Exchange(int[] array, int i, int p)
        {
            int temp = array[i];
            array[i] = array[p];
            array[p] = temp;
        }

        /// <summary>
        /// Fisher-Yates shuffle: each position swaps with a random position at or after it.
        /// </summary>
        private void Shuffle(int[] array)
        {
            Random rnd = new Random();
            int n = array.Length;
            for (int i = 0; i < n; i++)
            {
                Exchange(array, i, rnd.Next(i, n));
            }
        }
    }
}
