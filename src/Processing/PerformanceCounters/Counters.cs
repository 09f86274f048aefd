/*
 * Creates four average-time performance counters in one category, and a disposable stopwatch that
 * times a block of code and records the elapsed time in one of them. The counters are built once
 * in the static constructor. If creation throws, the exception is swallowed: properties assigned
 * before the failure keep their counters and the rest stay null. OperationStopwatch accepts a null
 * counter and then does no timing, so callers can wrap code in a using block either way.
 */
using System;
using System.Diagnostics;
using Sitecore.Diagnostics.PerformanceCounters;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing.PerformanceCounters
{
  public static class Counters
  {
    private const string category = "Sitecore.EngagementAutomation.LiveSessionAgent";

    static Counters()
    {
      try
      {
        QueueItemsUpsert =
           new AverageCounter("Queue | Average Upsert (ms)", category);
        QueueItemsRemove =
           new AverageCounter("Queue | Average Remove (ms)", category);

        QueueGetItemsForProcessing =
          new AverageCounter("Queue | Average Get items For Processing (ms)", category);

        AgentAverageProcessingDelay =
          new AverageCounter("Agent | Average processing Delay (ms)", category);
      }
      catch (Exception)
      {
      }
    }

    public static AverageCounter QueueGetItemsForProcessing { get; private set; }

    public static AverageCounter QueueItemsRemove { get; private set; }

    public static AverageCounter QueueItemsUpsert { get; private set; }

    public static AverageCounter AgentAverageProcessingDelay { get; private set; }
  }

  public class OperationStopwatch : IDisposable
  {
    private readonly AverageCounter counter;

    private readonly long precision;

    private readonly Stopwatch stopwatch;

    public OperationStopwatch(AverageCounter counter, long precision)
    {
      this.counter = counter;
      this.precision = precision;

      if (counter != null)
      {
        this.stopwatch = new Stopwatch();
        this.stopwatch.Start();
      }
    }

    void IDisposable.Dispose()
    {
      if (this.stopwatch != null)
      {
        this.stopwatch.Stop();

        if (this.counter != null)
        {
          // Precision is the number of units per second. For example, 25,000 ticks at a frequency
          // of 10,000,000 with precision 1000 give 25,000 * 1000 / 10,000,000 = 2.5, which integer
          // division truncates to 2 ms.
          var time = (this.stopwatch.ElapsedTicks * this.precision) / Stopwatch.Frequency;
          this.counter.AddMeasurement(time, 1);
        }
      }
    }
  }
}
