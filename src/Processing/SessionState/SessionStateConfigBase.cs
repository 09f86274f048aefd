/*
 * Lock and timeout settings for session-state item storage. MaxLockAge is read as milliseconds,
 * and clock deviation defaults to ten seconds.
 */
using System;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing.SessionState
{
  public class SessionStateConfigBase
  {
    public SessionStateConfigBase()
    {
      MaxClockDeviation = TimeSpan.FromSeconds(10);
    }

    public double MaxLockAge { get; set; }

    public int Timeout { get; set; }

    public TimeSpan MaxClockDeviation { get; set; }
  }
}
