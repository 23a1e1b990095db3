using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using MinoTia.Tracing;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// A subscription manager, whatever keeps its subscriptions.
    /// </summary>
    public abstract class SubscriptionManagerService : ISubscriptionManager
    {
        public abstract string Subscribe(string notifyTo, string topic, DateTime expires);

        /// <summary>
        /// The subscriptions that have not expired.
        /// </summary>
        public abstract List<Subscription> ListSubscriptions();
    }

    /// <summary>
    /// A subscription manager whose subscriptions are kept by a T. One instance serves every call,
    /// so a host opens it with new ServiceHost(instance).
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SubscriptionManagerService<T> : SubscriptionManagerService where T : IStorageAdapter, new()
    {
        /// <summary>
        /// The delivery mode of every subscription: each notification is pushed to NotifyTo.
        /// </summary>
        public const string PushDeliveryMode = "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push";

        private readonly T storage = new T();

        /// <summary>
        /// Runs as a WCF call: the manager's own address is the endpoint the call came in on.
        /// </summary>
        public override string Subscribe(string notifyTo, string topic, DateTime expires)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                EndpointAddress managerAddress = OperationContext.Current.EndpointDispatcher.EndpointAddress;
                Identifier identifier = new Identifier(Guid.NewGuid().ToString());
                storage.Add(new Subscription(new SubscriptionManager(managerAddress, identifier), topic, new Delivery(PushDeliveryMode, new EndpointAddress(notifyTo)), expires));
                return identifier.Value;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        public override List<Subscription> ListSubscriptions()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                DateTime now = DateTime.UtcNow;
                return storage.List().FindAll(s => s.Expires.ToUniversalTime() > now);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
    }
}
