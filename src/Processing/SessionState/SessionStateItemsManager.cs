/*
 * Stores one value per key in an ASP.NET session-state store provider, keeping it under a fixed
 * name inside each key's entry and relying on the provider's exclusive locks for
 * read-modify-write. LockAndLoadItem takes the lock and SaveAndReleaseItem writes a fresh entry
 * and releases it, so the two are meant to be paired. LoadItemReadonly reads without locking, and
 * RemoveItem deletes. Outside a request, calls run against a per-thread stub HttpContext.
 */
using System;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Sitecore.Diagnostics;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing.SessionState
{
  /// <summary>
  /// Default SessionState wrapper for item storage
  /// </summary>
  public class SessionStateItemsManager<TKey, TValue> where TValue : class
  {
    private const string StorageKey = "0";
    private readonly SessionStateStoreProviderBase provider;
    private readonly SessionStateConfigBase configuration;

    /// <summary>
    /// ThreadLocal gives every worker thread its own stub, created on first use when no request
    /// context exists.
    /// </summary>
    private readonly ThreadLocal<HttpContext> stubHttpContext = new ThreadLocal<HttpContext>();
    
    public SessionStateItemsManager(SessionStateStoreProviderBase sessionStateProvider, SessionStateConfigBase configuration)
    {
      Assert.ArgumentNotNull(sessionStateProvider, "sessionStateProvider");
      Assert.ArgumentNotNull(configuration, "configuration");

      this.provider = sessionStateProvider;
      this.configuration = configuration;
    }

    public TValue LockAndLoadItem(TKey itemId)
    {
      object lockId;
      string stringId = itemId.ToString();
      SessionStateStoreData itemData = null;

      // Loops until the lock is obtained. A missing, unlocked entry returns null. A lock older
      // than MaxLockAge plus clock deviation is forcibly released and the loop retries. A younger
      // lock is polled every 10 ms. For example, MaxLockAge 5000 with a 10 s deviation breaks
      // locks held longer than 15 s.
      do
      {
        bool isLocked;
        TimeSpan lockAge;
        SessionStateActions actions;
        itemData = provider.GetItemExclusive(HttpContext, stringId, out isLocked, out lockAge, out lockId, out actions);

        if (itemData == null)
        {
          if (!isLocked)
            return null;

          if (lockAge.CompareTo(TimeSpan.FromMilliseconds(configuration.MaxLockAge) + configuration.MaxClockDeviation) == 1)
          {
            Log.SingleWarn(
              "Overriding expired item session lock. This typically means the previous request for the item did not release session state properly or is taking too long to execute.", GetType());

            Log.Warn("Overriding expired item session lock for item id: " + itemId, GetType());

            provider.ReleaseItemExclusive(HttpContext, stringId, lockId);
          }
          else
          {
            Thread.Sleep(10);
          }
        }
      }
      while (itemData == null);

      // Yields null if the stored object is not a TValue.
      return itemData.Items[StorageKey] as TValue;
    }

    private HttpContext HttpContext
    {
      get
      {
        if (HttpContext.Current != null)
        {
          return HttpContext.Current;
        }
        
        if (!stubHttpContext.IsValueCreated)
        {
          stubHttpContext.Value = WebUtils.CreateHttpContextStub();
        }

        return stubHttpContext.Value;
      }
    }

    public TValue LoadItemReadonly(TKey itemId)
    {
      TValue item = null;

      bool locked;
      TimeSpan lockAge;
      object lockId;
      SessionStateActions actions;
      string stringKey = itemId.ToString();
      var data = provider.GetItem(HttpContext, stringKey, out locked, out lockAge, out lockId, out actions);
      if (data != null)
      {
        item = data.Items[StorageKey] as TValue;
      }

      return item;
    }

    public void SaveAndReleaseItem(TKey id, TValue item)
    {
      Assert.ArgumentNotNull(item, "item");

      var newItemData = provider.CreateNewStoreData(HttpContext, configuration.Timeout);
      newItemData.Items[StorageKey] = item;

      // Writes a newly created entry rather than the one that was loaded, passing no lock id and
      // marking it as new; its timeout comes from configuration.Timeout.
      provider.SetAndReleaseItemExclusive(HttpContext, id.ToString(), newItemData, lockId: null, newItem: true);
    }


    public bool RemoveItem(TKey itemId)
    {
      bool isPrevLocked;
      object lockId;
      TimeSpan lockAge;
      SessionStateActions actions;
      bool success = true;

      string strItemId = itemId.ToString();

      var data = provider.GetItemExclusive(HttpContext, strItemId, out isPrevLocked, out lockAge, out lockId,
        out actions);

      // A lock held by anyone else is released regardless of its age and the entry is locked
      // again, so removal overrides other holders.
      if (isPrevLocked)
      {
        provider.ReleaseItemExclusive(HttpContext, strItemId, lockId);
        data = provider.GetItemExclusive(HttpContext, strItemId, out isPrevLocked, out lockAge, out lockId,
          out actions);
      }

      // A missing entry counts as success; only a provider exception makes the result false.
      if (data != null)
      {
        try
        {
          provider.RemoveItem(HttpContext, strItemId, lockId, data);
        }
        catch (Exception exception)
        {
          Log.Error("Error removing item from the session. Id: " + itemId, exception, this);
          success = false;
        }
      }

      return success;
    }
  }
}
