using System;
using System.Collections.Generic;
using System.Reflection;
using MinoTia.Tracing;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSEventing.Adapters
{
    /// <summary>
    /// Keeps the subscriptions of a manager.
    /// </summary>
    public interface IStorageAdapter
    {
        void Add(Subscription subscription);

        /// <summary>
        /// A copy of every subscription kept, in the order added.
        /// </summary>
        List<Subscription> List();
    }

    /// <summary>
    /// Keeps the subscriptions in memory: they last as long as the process.
    /// </summary>
    public class MemoryStorageAdapter : IStorageAdapter
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        public void Add(Subscription subscription)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                lock (subscriptions)
                    subscriptions.Add(subscription);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        public List<Subscription> List()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                lock (subscriptions)
                    return new List<Subscription>(subscriptions);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
    }
}
