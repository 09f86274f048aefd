using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Sitecore.Analytics.Automation.Data;
using Sitecore.Analytics.Pipelines.CommitSession;
using Sitecore.Analytics.Tracking;
using Sitecore.Configuration;
using Sitecore.EngagementAutomation.LiveSessionAgent.Pipelines.EndAnalytics;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.PerformanceCounters;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.SessionState;
using Sitecore.Events.Hooks;
using Sitecore.Pipelines;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Example
{
    /// <summary>
    /// Demo driver. Each argument is one contact, and its comma-separated numbers are wake-up
    /// offsets in seconds from start. For example, "2,5" gives one contact with states waking 2 s
    /// and 5 s after start.
    /// </summary>
    public static class Program
    {
        private static readonly DateTime start = DateTime.UtcNow;
        private static readonly List<Contact> contacts = new List<Contact>();

        public static void Main(string[] args)
        {
            ((IHook)Factory.CreateObject("hooks/hook", true)).Initialize();

            var endAnalytics = (EnsureContactIsAddedToAutomationLiveSessionQueue)Factory.CreateObject("pipelines/endAnalytics/processor", true);
            var contactManager = (ContactManager)Factory.CreateObject("tracking/contactManager", true);

            foreach (var wakeUps in args)
            {
                var contact = new Contact(Guid.NewGuid());
                // double.Parse uses the current culture and throws on a non-numeric entry.
                contact.States.AddRange(wakeUps.Split(',').Select(seconds => new AutomationStateContext(Guid.NewGuid(), start.AddSeconds(double.Parse(seconds)))));
                contacts.Add(contact);

                // The endAnalytics processor runs with this contact's session made current.
                using (new SessionSwitcher(new StandardSession(contact)))
                {
                    endAnalytics.Process(new PipelineArgs());
                }

                // This puts the contact into the in-memory contact store and unlocks it. Without
                // it, the agent's TryLoadContact returns NotFound and the contact is skipped.
                contactManager.SaveAndReleaseContact(contact);
            }

            Print("after endAnalytics");

            // Leaves time for the subsystem timer to run the agent. Its interval comes from
            // configuration.
            Thread.Sleep(TimeSpan.FromSeconds(6));
            Print("after 6 s of the subsystem's agent");

            var commitSession = (CommitSessionProcessor)Factory.CreateObject("pipelines/commitSession/processor", true);

            foreach (var contact in contacts)
            {
                commitSession.Process(new CommitSessionPipelineArgs { Session = new StandardSession(contact) });
            }

            Print("after commitSession");

            foreach (var counter in new[] { Counters.QueueItemsUpsert, Counters.QueueItemsRemove, Counters.QueueGetItemsForProcessing, Counters.AgentAverageProcessingDelay })
            {
                Console.WriteLine($"{counter.Name}: {counter.Value:0.##} over {counter.Count} measurements");
            }
        }

        private static void Print(string step)
        {
            Console.WriteLine($"== {step} (t = {Seconds(DateTime.UtcNow)} s)");

            for (var i = 0; i < contacts.Count; i++)
            {
                Console.WriteLine($"contact {i}: " + string.Join("; ", contacts[i].States.Select(state =>
                    $"wake-up {(state.WakeUpDateTime.HasValue ? Seconds(state.WakeUpDateTime.Value) + " s" : "none")}, IsDue {state.IsDue}")));
            }

            var storage = (SessionStateSlotStorage)Factory.CreateObject("automation/liveSession/slotStorage", true);
            var strategy = (SlotAllocationStrategy)Factory.CreateObject("automation/liveSession/slotAllocationStrategy", true);
            // Reads every slot without taking a lock. Slots that were never created come back null
            // and are skipped.
            var items = Enumerable.Range(0, strategy.NumberOfSlots)
                .Select(slotId => storage.LoadItemReadonly(slotId.ToString()))
                .Where(slot => slot != null)
                .SelectMany(slot => slot.Items)
                .ToList();

            foreach (var item in items)
            {
                // FindIndex gives -1 for a queued item whose contact is not in the list.
                Console.WriteLine($"queued: contact {contacts.FindIndex(contact => contact.ContactId == item.ContactSessionId)}, due at {Seconds(item.DueTime)} s");
            }

            Console.WriteLine($"queue: {items.Count} items");
        }

        private static string Seconds(DateTime time)
        {
            // Seconds since start with one decimal. A time before start gives a negative value.
            return (time - start).TotalSeconds.ToString("0.0");
        }
    }
}
