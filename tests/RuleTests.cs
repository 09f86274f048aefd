using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.SessionState;
using Sitecore.Configuration;
using Sitecore.EngagementAutomation.LiveSessionAgent.Data;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.Data;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.SessionState;
using Xunit;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Tests
{
    public class RuleTests
    {
        private readonly ProcessingTimeoutQueue queue = (ProcessingTimeoutQueue)Factory.CreateObject("automation/liveSession/queue", true);

        [Fact]
        public void UpsertReplacesAContactsItemAndRemoveSaysWhetherItWasQueued()
        {
            var contactId = Guid.NewGuid();
            var now = DateTime.UtcNow;

            this.queue.Upsert(new QueueItem(contactId, now.AddMinutes(1), now));
            this.queue.Upsert(new QueueItem(contactId, now.AddMinutes(2), now));

            Assert.Equal(now.AddMinutes(2), JobTests.Queued(contactId).DueTime);
            Assert.True(this.queue.Remove(contactId));
            Assert.False(this.queue.Remove(contactId));
        }

        [Fact]
        public void GetExpiredItemsTakesDueItemsOnceWithTheirTimes()
        {
            var now = DateTime.UtcNow;
            var due = new QueueItem(Guid.NewGuid(), now.AddMinutes(-1), now);
            var later = new QueueItem(Guid.NewGuid(), now.AddMinutes(1), now);
            this.queue.Upsert(due);
            this.queue.Upsert(later);

            var taken = this.queue.GetExpiredItems(now, TimeSpan.FromSeconds(15), null).ToList();

            Assert.Contains(taken, item => item.ContactSessionId == due.ContactSessionId && item.DueTime == due.DueTime);
            Assert.DoesNotContain(taken, item => item.ContactSessionId == later.ContactSessionId);
            Assert.DoesNotContain(this.queue.GetExpiredItems(now, TimeSpan.FromSeconds(15), null), item => item.ContactSessionId == due.ContactSessionId);
        }

        [Fact]
        public void LockedItemsAreWaitedForOverriddenWhenOldAndRemovable()
        {
            var provider = new ProviderHelper<SessionStateStoreProviderBase, System.Configuration.Provider.ProviderCollection>("tracking/sharedSessionState").Provider;
            var patient = new SessionStateItemsManager<string, QueueSlot>(provider, new SessionStateConfigBase { MaxLockAge = 60000 });
            var impatient = new SessionStateItemsManager<string, QueueSlot>(provider, new SessionStateConfigBase { MaxLockAge = 100, MaxClockDeviation = TimeSpan.Zero });
            var id = Guid.NewGuid().ToString();
            var saved = new QueueSlot();
            saved.Items.Add(new QueueItem(Guid.NewGuid(), DateTime.UtcNow, DateTime.UtcNow));
            patient.SaveAndReleaseItem(id, new QueueSlot());

            patient.LockAndLoadItem(id);
            Task.Delay(300).ContinueWith(task => patient.SaveAndReleaseItem(id, saved));
            Assert.Single(patient.LockAndLoadItem(id).Items);

            var overriding = Task.Run(() => impatient.LockAndLoadItem(id));
            Assert.True(overriding.Wait(5000));
            Assert.Single(overriding.Result.Items);

            Assert.True(patient.RemoveItem(id));
            Assert.Null(impatient.LockAndLoadItem(id));
        }

        [Fact]
        public void SlotAllocationPicksEverySlotOnceARoundAndKeepsAContactsSlot()
        {
            var strategy = (SlotAllocationStrategy)Factory.CreateObject("automation/liveSession/slotAllocationStrategy", true);
            var other = (SlotAllocationStrategy)Factory.CreateObject("automation/liveSession/slotAllocationStrategy", true);
            var contactId = Guid.NewGuid();

            var round = Enumerable.Range(0, strategy.NumberOfSlots).Select(i => strategy.PickSlotForProcessing()).OrderBy(slot => slot);

            Assert.Equal(Enumerable.Range(0, strategy.NumberOfSlots), round);
            Assert.Equal(strategy.GetSlotId(contactId), other.GetSlotId(contactId));
        }
    }
}
