// Stand-in for the Sitecore kernel: the markers, diagnostics, reflection, hook and pipeline types that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Sitecore
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}

namespace Sitecore.Diagnostics
{
    public static class Assert
    {
        public static void ArgumentNotNull(object argument, string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void IsNotNull(object value, string message)
        {
            if (value == null)
            {
                throw new InvalidOperationException(message);
            }
        }
    }

    public static class Log
    {
        private static readonly HashSet<string> warned = new HashSet<string>();

        public static void Info(string message, object owner)
        {
            Write("INFO", message);
        }

        public static void Warn(string message, object owner)
        {
            Write("WARN", message);
        }

        public static void SingleWarn(string message, object owner)
        {
            lock (warned)
            {
                if (!warned.Add(message))
                {
                    return;
                }
            }

            Write("WARN", message);
        }

        public static void Error(string message, Exception exception, object owner = null)
        {
            Write("ERROR", message + " " + exception);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine(level + " " + message);
        }
    }
}

namespace Sitecore.Diagnostics.PerformanceCounters
{
    public class AverageCounter
    {
        private long total;
        private long count;

        public AverageCounter(string name, string category)
        {
            this.Name = name;
        }

        public string Name { get; }

        public long Count => this.count;

        public double Value
        {
            get
            {
                lock (this)
                {
                    return this.count == 0 ? 0 : (double)this.total / this.count;
                }
            }
        }

        public void AddMeasurement(long value, long count = 1)
        {
            lock (this)
            {
                this.total += value;
                this.count += count;
            }
        }
    }
}

namespace Sitecore.Reflection
{
    public static class ReflectionUtil
    {
        public static void SetProperty(object obj, string name, object value)
        {
            obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(obj, value);
        }
    }
}

namespace Sitecore.Events.Hooks
{
    public interface IHook
    {
        void Initialize();
    }
}

namespace Sitecore.Pipelines
{
    public class PipelineArgs
    {
    }
}
