/*
 * Stores queue slots by id, holding a lock from loading until saving releases it.
 */
using Sitecore.EngagementAutomation.LiveSessionAgent.Processing.Data;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing
{
  public interface ISlotsStorage
  {
    QueueSlot LockAndLoadSlot(string id);

    void SaveAndReleaseSlot(string id, QueueSlot slot);
  }
}
