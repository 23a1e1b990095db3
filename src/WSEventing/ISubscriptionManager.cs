using System;
using System.ServiceModel;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// Where a decision point subscribes to the notifications of the Policy Administration Point.
    /// </summary>
    [ServiceContract]
    public interface ISubscriptionManager
    {
        /// <summary>
        /// Subscribes notifyTo (the address that receives each notification as a one-way SOAP 1.1
        /// message) until expires, and returns the subscription's identifier.
        /// </summary>
        [OperationContract]
        string Subscribe(string notifyTo, string topic, DateTime expires);
    }
}
