/*
 * Adapts the session-state item manager to ISlotsStorage for QueueSlot values, using a 5000 ms
 * maximum lock age and an entry timeout of 20.
 */
using System.Web.SessionState;
using Sitecore.Configuration;
using Sitecore.Diagnostics;
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.Data;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing.SessionState
{
  public class SessionStateSlotStorage : SessionStateItemsManager<string, QueueSlot>, ISlotsStorage
  {
    [UsedImplicitly]
    public SessionStateSlotStorage([NotNull]string providerConfigSection)
      : this(new ProviderHelper<SessionStateStoreProviderBase, System.Configuration.Provider.ProviderCollection>(providerConfigSection).Provider)
    {
    }

    public SessionStateSlotStorage([NotNull]SessionStateStoreProviderBase sessionStateProvider)
      : base(
        sessionStateProvider,
        new SessionStateConfigBase()
        {
          MaxLockAge = 5000.0,
          Timeout = 20
        })
    {
    }

    public QueueSlot LockAndLoadSlot([NotNull]string id)
    {
      var result = LockAndLoadItem(id);
      // A missing slot is created empty, saved, and then loaded again, so the caller still ends up
      // holding the lock on it, just as when the slot already existed.
      if (result == null)
      {
        result = new QueueSlot();
        SaveAndReleaseItem(id, result);
        result = LockAndLoadItem(id);
      }

      return result;
    }

    public void SaveAndReleaseSlot([NotNull]string id, [NotNull]QueueSlot slot)
    {
      SaveAndReleaseItem(id, slot);
    }
  }
}
