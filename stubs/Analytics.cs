// Stand-in for Sitecore Analytics: the tracker, contacts in an in-memory contact store, automation states, agents and the commitSession pipeline.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Hosting;
using Sitecore.Analytics.Automation.Data;
using Sitecore.Analytics.DataAccess;
using Sitecore.Analytics.Model.Framework;
using Sitecore.Analytics.Tracking;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;

namespace Sitecore.Analytics
{
    public class Tracker
    {
        [ThreadStatic]
        internal static Session CurrentSession;

        public static Tracker Current => CurrentSession == null ? null : new Tracker();

        public static bool IsActive { get; set; }

        public Session Session => CurrentSession;

        public Contact Contact => CurrentSession.Contact;

        /// <summary>
        /// Empty in this stub. In Sitecore, initializing the tracker runs its initialization
        /// pipeline.
        /// </summary>
        public static void Initialize()
        {
        }
    }
}

namespace Sitecore.Analytics.Tracking
{
    public class Contact
    {
        public Contact(Guid contactId)
        {
            this.ContactId = contactId;
        }

        public Guid ContactId { get; }

        public List<AutomationStateContext> States { get; } = new List<AutomationStateContext>();
    }

    public class ContactManager
    {
        private static readonly Dictionary<Guid, Contact> contacts = new Dictionary<Guid, Contact>();
        private static readonly HashSet<Guid> locked = new HashSet<Guid>();

        public LockAttemptResult<Contact> TryLoadContact(Guid contactId)
        {
            lock (contacts)
            {
                Contact contact;

                if (!contacts.TryGetValue(contactId, out contact))
                {
                    return new LockAttemptResult<Contact>(LockAttemptStatus.NotFound, null);
                }

                return locked.Add(contactId)
                    ? new LockAttemptResult<Contact>(LockAttemptStatus.Success, contact)
                    : new LockAttemptResult<Contact>(LockAttemptStatus.AlreadyLocked, null);
            }
        }

        public void SaveAndReleaseContact(Contact contact)
        {
            lock (contacts)
            {
                contacts[contact.ContactId] = contact;
                locked.Remove(contact.ContactId);
            }
        }
    }

    public class Session
    {
        public Contact Contact { get; protected set; }

        public SessionSettings Settings { get; } = new SessionSettings();
    }

    public class StandardSession : Session
    {
        public StandardSession(Contact contact)
        {
            this.Contact = contact;
        }
    }

    public class SessionSettings
    {
        public bool IsNew { get; private set; }

        public bool IsFirstRequest { get; private set; }
    }

    public class SessionSwitcher : IDisposable
    {
        private readonly Session previous = Tracker.CurrentSession;

        public SessionSwitcher(Session session)
        {
            Tracker.CurrentSession = session;
        }

        public void Dispose()
        {
            Tracker.CurrentSession = this.previous;
        }
    }
}

namespace Sitecore.Analytics.DataAccess
{
    public class LockAttemptResult<T>
    {
        public LockAttemptResult(LockAttemptStatus status, T obj)
        {
            this.Status = status;
            this.Object = obj;
        }

        public LockAttemptStatus Status { get; }

        public T Object { get; }
    }
}

namespace Sitecore.Analytics.Model.Framework
{
    public enum LockAttemptStatus
    {
        Success,
        AlreadyLocked,
        NotFound
    }
}

namespace Sitecore.Analytics.Automation
{
    public static class ContactExtensions
    {
        public static AutomationStateManager AutomationStates(this Contact contact)
        {
            return AutomationStateManager.Create(contact);
        }
    }
}

namespace Sitecore.Analytics.Automation.Data
{
    public class AutomationStateContext
    {
        public AutomationStateContext(Guid stateId, DateTime? wakeUpDateTime)
        {
            this.StateId = stateId;
            this.WakeUpDateTime = wakeUpDateTime;
        }

        public Guid StateId { get; }

        public DateTime? WakeUpDateTime { get; private set; }

        public bool IsDue { get; private set; }

        public void UpdateWakeupDateTime()
        {
            this.WakeUpDateTime = null;
        }
    }

    public class AutomationStateManager
    {
        private readonly Contact contact;

        private AutomationStateManager(Contact contact)
        {
            this.contact = contact;
        }

        public static AutomationStateManager Create(Contact contact)
        {
            return new AutomationStateManager(contact);
        }

        public IEnumerable<AutomationStateContext> GetAutomationStates()
        {
            return this.contact.States;
        }
    }
}

namespace Sitecore.Analytics.Automation.MarketingAutomation
{
    public static class AutomationUpdater
    {
        public static void BackgroundProcess(AutomationStateContext state)
        {
            Log.Info("Automation state " + state.StateId + " processed, due: " + state.IsDue, typeof(AutomationUpdater));
        }
    }
}

namespace Sitecore.Analytics.Core
{
    public interface IAgent
    {
        void Execute();
    }

    public class Subsystem : IRegisteredObject
    {
        private Timer timer;

        public IAgent Agent { get; set; }

        public TimeSpan Interval { get; set; }

        public void Initialize()
        {
            this.timer = new Timer(state => this.Agent.Execute(), null, this.Interval, this.Interval);
        }

        public void Stop(bool immediate)
        {
            this.timer?.Dispose();
            HostingEnvironment.UnregisterObject(this);
        }
    }
}

namespace Sitecore.Analytics.Pipelines.CommitSession
{
    public class CommitSessionPipelineArgs : PipelineArgs
    {
        public Session Session { get; set; }
    }

    public abstract class CommitSessionProcessor
    {
        public abstract void Process(CommitSessionPipelineArgs args);
    }
}
