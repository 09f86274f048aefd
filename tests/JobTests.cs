using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Sitecore.Analytics.Automation.Data;
using Sitecore.Analytics.Pipelines.CommitSession;
using Sitecore.Analytics.Tracking;
using Sitecore.Configuration;
using Sitecore.EngagementAutomation.LiveSessionAgent.Data;
using Sitecore.EngagementAutomation.LiveSessionAgent.Pipelines.EndAnalytics;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.PerformanceCounters;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.SessionState;
using Sitecore.Pipelines;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Tests
{
    public class JobTests
    {
        private readonly AutomationLiveSessionManager manager = (AutomationLiveSessionManager)Factory.CreateObject("automation/liveSession/manager", true);
        private readonly ContactManager contactManager = (ContactManager)Factory.CreateObject("tracking/contactManager", true);
        private readonly TimeSpan sessionTimeout = TimeSpan.FromMinutes(20);

        internal static QueueItem Queued(Guid contactId)
        {
            var storage = (SessionStateSlotStorage)Factory.CreateObject("automation/liveSession/slotStorage", true);
            var strategy = (SlotAllocationStrategy)Factory.CreateObject("automation/liveSession/slotAllocationStrategy", true);

            return storage.LoadItemReadonly(strategy.GetSlotId(contactId).ToString())?.Items.SingleOrDefault(item => item.ContactSessionId == contactId);
        }

        private static Contact NewContact(params double[] wakeUpSeconds)
        {
            var contact = new Contact(Guid.NewGuid());
            contact.States.AddRange(wakeUpSeconds.Select(seconds => new AutomationStateContext(Guid.NewGuid(), DateTime.UtcNow.AddSeconds(seconds))));
            return contact;
        }

        [Fact]
        public void StartRunsTheAgentThroughTheHookAndItsSubsystem()
        {
            var example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveSessionAgent.Example.exe");
            var process = Process.Start(new ProcessStartInfo("mono", example + " 2 3600") { RedirectStandardOutput = true, UseShellExecute = false });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Contains("contact 0: wake-up none, IsDue True", output);
            Assert.Contains("contact 1: wake-up 3600.0 s, IsDue False", output);
            Assert.DoesNotContain("queued: contact 1", output);
        }

        [Fact]
        public void EndAnalyticsQueuesTheCurrentContactAtItsEarliestWakeUpWithinTheSessionTimeout()
        {
            var processor = (EnsureContactIsAddedToAutomationLiveSessionQueue)Factory.CreateObject("pipelines/endAnalytics/processor", true);
            var soon = NewContact(120, 60);
            var late = NewContact(3600);
            var asleep = NewContact();
            asleep.States.Add(new AutomationStateContext(Guid.NewGuid(), null));

            foreach (var contact in new[] { soon, late, asleep })
            {
                using (new SessionSwitcher(new StandardSession(contact)))
                {
                    processor.Process(new PipelineArgs());
                }
            }

            processor.Process(new PipelineArgs());

            Assert.Equal(soon.States[1].WakeUpDateTime, Queued(soon.ContactId).DueTime);
            Assert.Null(Queued(late.ContactId));
            Assert.Null(Queued(asleep.ContactId));
        }

        [Fact]
        public void CommitSessionRemovesTheContactFromTheQueue()
        {
            var processor = (CommitSessionProcessor)Factory.CreateObject("pipelines/commitSession/processor", true);
            var contact = NewContact(60);
            this.manager.AddToQueueIfNecessary(contact, this.sessionTimeout, DateTime.UtcNow);

            processor.Process(new CommitSessionPipelineArgs { Session = new StandardSession(contact) });

            Assert.Null(Queued(contact.ContactId));
        }

        [Fact]
        public void AgentProcessesDueContactsRequeuesLiveSessionsAndSkipsLockedContacts()
        {
            var agent = (Agent)Factory.CreateObject("automation/liveSession/agent", true);
            var live = NewContact(-1, 60);
            var ended = NewContact(-1, 60);
            var locked = NewContact(-1);

            foreach (var contact in new[] { live, ended, locked })
            {
                this.manager.AddToQueueIfNecessary(contact, this.sessionTimeout, contact == ended ? DateTime.UtcNow - this.sessionTimeout : DateTime.UtcNow);
                this.contactManager.SaveAndReleaseContact(contact);
            }

            this.contactManager.TryLoadContact(locked.ContactId);
            agent.Execute(waitForTaskCompletion: true);

            Assert.True(live.States[0].IsDue);
            Assert.False(live.States[1].IsDue);
            Assert.Equal(live.States[1].WakeUpDateTime, Queued(live.ContactId).DueTime);
            Assert.True(ended.States[0].IsDue);
            Assert.Null(Queued(ended.ContactId));
            Assert.False(locked.States[0].IsDue);
            Assert.NotNull(Queued(locked.ContactId));
        }

        [Fact]
        public void QueueUpsertAddsAMeasurementToItsCounter()
        {
            var queue = (ProcessingTimeoutQueue)Factory.CreateObject("automation/liveSession/queue", true);
            var before = Counters.QueueItemsUpsert.Count;

            queue.Upsert(new QueueItem(Guid.NewGuid(), DateTime.UtcNow, DateTime.UtcNow));

            Assert.Equal(before + 1, Counters.QueueItemsUpsert.Count);
        }
    }
}
