/*
 * Runs the due automation states of queued contacts on a background task, outside any live web
 * request. Each Execute waits for the task it displaced last time, cancels the task still running,
 * then starts a new task. That task reads expired items lazily from the processing timeout queue
 * and hands them to ProcessContact through Parallel.ForEach. The token source, running task and
 * previous task are static fields shared by every Agent instance and swapped under executeLock.
 * ProcessContact locks one contact, wakes its due states and takes it off the queue. It puts the
 * contact back only while the session timeout has not passed since its last request.
 */
using Sitecore.Analytics;
using Sitecore.Analytics.Automation;
using Sitecore.Analytics.Automation.Data;
using Sitecore.Analytics.Automation.MarketingAutomation;
using Sitecore.Analytics.Core;
using Sitecore.Analytics.DataAccess;
using Sitecore.Analytics.Model.Framework;
using Sitecore.Analytics.Tracking;
using Sitecore.Diagnostics;
using Sitecore.Reflection;
using Sitecore.Xdb.Configuration;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.PerformanceCounters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.EngagementAutomation.LiveSessionAgent
{
    public class Agent : IAgent
    {
        private readonly AutomationLiveSessionManager automationLiveSessionManager;
        private readonly ProcessingTimeoutQueue queue;
        private readonly SessionStateSettingsReader sessionStateSettingsReader;

        /// <summary>
        /// Default for MaxProcessingDuration; GetExpiredItems splits this budget evenly across the
        /// slots and also uses it as the lock window for the items it takes.
        /// </summary>
        private readonly TimeSpan defaultMaxProcessingDuration = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Static, so one background run is shared by every Agent instance; each Execute replaces
        /// it after cancelling the running task.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource;
        private static Task runningTask;
        /// <summary>
        /// Task that was running when runningTask was last reassigned; the next Execute blocks on
        /// it before starting another run.
        /// </summary>
        private static Task previousTask;
        private static object executeLock = new object();

        public Agent(
            [NotNull] ProcessingTimeoutQueue queue,
            [NotNull] AutomationLiveSessionManager automationLiveSessionManager,
            [NotNull] SessionStateSettingsReader sessionStateSettingsReader)
        {
            Assert.ArgumentNotNull(queue, nameof(queue));
            Assert.ArgumentNotNull(automationLiveSessionManager, nameof(automationLiveSessionManager));
            Assert.ArgumentNotNull(sessionStateSettingsReader, nameof(sessionStateSettingsReader));

            this.queue = queue;
            this.automationLiveSessionManager = automationLiveSessionManager;
            this.sessionStateSettingsReader = sessionStateSettingsReader;
            MaxProcessingDuration = this.defaultMaxProcessingDuration;
        }

        [UsedImplicitly]
        public ContactManager ContactManager { get; set; }

        /// <summary>
        /// Passed straight to ParallelOptions, which accepts -1 for no limit or a positive number.
        /// </summary>
        public int MaxDegreeOfParallelism { get; set; }

        public TimeSpan MaxProcessingDuration { get; set; }

        /// <summary>
        /// Scheduler entry point: returns as soon as the new background task is started.
        /// </summary>
        public void Execute()
        {
            Execute(waitForTaskCompletion: false);
        }

        /// <summary>
        /// Passing true blocks the caller until the new run finishes, so its work can be observed
        /// synchronously.
        /// </summary>
        internal void Execute(bool waitForTaskCompletion)
        {
            if (!XdbSettings.Enabled)
            {
                Log.Info("Automation live session queue was not processed as Analytics is disabled.", this);

                return;
            }

            // Throws before any task starts when ContactManager was not injected from
            // configuration.
            Assert.IsNotNull(ContactManager, "automation/liveSession/agent/ContactManager configuration does not exist");

            //this allows the previously assigned task on re-assignment to complete
            if (previousTask != null)
            {
                try
                {
                    // Waiting happens outside the lock, so a displaced run finishes before another
                    // begins. A fault from it surfaces here as an AggregateException and is only
                    // logged, so the new run still starts.
                    previousTask.Wait();
                }
                catch (Exception exc)
                {
                    Log.Error("Exception occured in EAS Live Session Agent.", exc);
                }
            }


            // The lock serializes the cancel, dispose and reassign steps so concurrent Execute
            // calls do not interleave them.
            lock (executeLock)
            {
                if (cancellationTokenSource != null)
                {
                    if (runningTask != null && !runningTask.IsCompleted)
                    {
                        // Only the queue enumeration watches this token. It stops handing out
                        // items, but contacts already passed to ProcessContact still finish.
                        cancellationTokenSource.Cancel();
                    }
                    cancellationTokenSource.Dispose();
                }

                cancellationTokenSource = new CancellationTokenSource();
                // Keeps the just-cancelled task so the next Execute waits for it.
                previousTask = runningTask;

                runningTask = Task.Factory.StartNew(() =>
                {
                    // The cut-off is taken when the task starts, so items due at or before that
                    // moment qualify. The sequence is lazy: slots are locked batch by batch as
                    // Parallel.ForEach pulls items.
                    var contactsForProcessing = GetContactsForProcessing(DateTime.UtcNow, MaxProcessingDuration, cancellationTokenSource.Token);
                    var options = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = MaxDegreeOfParallelism
                    };


                    Parallel.ForEach(contactsForProcessing, options, ProcessContact);
                });

                if (waitForTaskCompletion)
                {
                    runningTask.Wait();
                }
            }
        }

        /// <summary>
        /// Builds a standalone session for the loaded contact and forces IsNew and IsFirstRequest
        /// to true through reflection when they are false.
        /// </summary>
        protected virtual StandardSession CreateSessionContext(Contact contact)
        {
            Assert.ArgumentNotNull(contact, nameof(contact));

            var session = new StandardSession(contact);

            if (!session.Settings.IsNew)
            {
                ReflectionUtil.SetProperty(session.Settings, "IsNew", true);
            }

            if (!session.Settings.IsFirstRequest)
            {
                ReflectionUtil.SetProperty(session.Settings, "IsFirstRequest", true);
            }

            return session;
        }

        protected virtual IEnumerable<Data.QueueItem> GetContactsForProcessing(DateTime cutOffDateTime, TimeSpan maxDuration, CancellationToken cancellationToken)
        {
            return this.queue.GetExpiredItems(cutOffDateTime, maxDuration, cancellationToken);
        }

        /// <summary>
        /// Sets IsDue through reflection only when it is still false; calling it again is a no-op.
        /// </summary>
        protected virtual void MarkAutomationStateAsDue([NotNull] AutomationStateContext state)
        {
            Assert.ArgumentNotNull(state, nameof(state));

            if (!state.IsDue)
            {
                ReflectionUtil.SetProperty(state, "IsDue", true);
            }
        }

        protected virtual void ProcessContact([NotNull] Data.QueueItem item)
        {
            Assert.ArgumentNotNull(item, nameof(item));

            // Delay in milliseconds between the original due time and now, e.g. due 10:00:00.000
            // and processed 10:00:02.500 gives 2500.
            var lag = (DateTime.UtcNow - item.DueTime).TotalMilliseconds;
            Counters.AgentAverageProcessingDelay.AddMeasurement((long)lag);
            var contactId = item.ContactSessionId;

            var lockAttemptResult = ContactManager.TryLoadContact(contactId);

            // A contact that is locked elsewhere or missing is skipped. Its queue item keeps the
            // due time pushed forward by LockDueItemsForProcessing, so it comes up again once that
            // lock window passes.
            if (lockAttemptResult.Status != LockAttemptStatus.Success || lockAttemptResult.Object == null)
            {
                return;
            }

            var contact = lockAttemptResult.Object;

            try
            {
                // Initializes and activates the tracker on this worker thread before any
                // automation code runs.
                Tracker.Initialize();
                Tracker.IsActive = true;

                using (new Sitecore.Analytics.Tracking.SessionSwitcher(CreateSessionContext(contact)))
                {
                    // For a null state or a missing wake-up time the lifted comparison is false,
                    // so only states waking at or before now are taken.
                    var dueStates = contact.AutomationStates().GetAutomationStates()
                        .Where(state => state?.WakeUpDateTime <= DateTime.UtcNow);

                    foreach (var state in dueStates)
                    {
                        this.MarkAutomationStateAsDue(state);
                        var beforeId = state.StateId;
                        // StateId is captured before processing. If it is unchanged afterwards and
                        // the wake-up time is still not in the future, the wake-up time is
                        // refreshed.
                        AutomationUpdater.BackgroundProcess(state);

                        //need to set new wake up time for recurring wake up
                        if (beforeId == state.StateId && state.WakeUpDateTime <= DateTime.UtcNow)
                        {
                            state.UpdateWakeupDateTime();
                        }
                    }

                    // Removed first, then re-added only while the session may still be alive. With
                    // a 20-minute timeout and a last request 5 minutes ago, it is re-queued if a
                    // wake-up falls within the next 20 minutes.
                    this.automationLiveSessionManager.RemoveFromQueue(contact);

                    if (DateTime.UtcNow - item.LastRequestTime < sessionStateSettingsReader.Timeout)
                    {
                        this.automationLiveSessionManager.AddToQueueIfNecessary(contact, sessionStateSettingsReader.Timeout, item.LastRequestTime);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error($"Cannot process EAS record of contact '{contactId}' by due time", exc, this);
            }
            finally
            {
                // Runs after exceptions too, so the contact lock taken by TryLoadContact is
                // released and changes are saved.
                if (contact != null)
                {
                    ContactManager.SaveAndReleaseContact(contact);
                }
            }
        }
    }
}
