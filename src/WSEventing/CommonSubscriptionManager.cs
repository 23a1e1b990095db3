using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using MinoTia.Tracing;
using MinoTia.WSEventing.Adapters;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// The subscription managers of this process, one per configuration file.
    /// </summary>
    public static class CommonSubscriptionManager
    {
        private static readonly Dictionary<string, SubscriptionManagerService> managers = new Dictionary<string, SubscriptionManagerService>();

        /// <summary>
        /// The one manager of the configuration (by its file path), made on first use and kept in
        /// memory: the host that serves it and the service that notifies through it share it.
        /// </summary>
        public static SubscriptionManagerService Manager(Configuration configuration)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                lock (managers)
                {
                    SubscriptionManagerService manager;
                    if (!managers.TryGetValue(configuration.FilePath, out manager))
                    {
                        manager = new SubscriptionManagerService<MemoryStorageAdapter>();
                        managers.Add(configuration.FilePath, manager);
                    }
                    return manager;
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
    }
}
