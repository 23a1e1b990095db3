using System;
using System.ServiceModel;

namespace MinoTia.WSEventing.Common
{
    /// <summary>
    /// A subscription: who manages it, its topic, where and how notifications are delivered, and
    /// until when.
    /// </summary>
    public class Subscription
    {
        public SubscriptionManager Manager { get; private set; }
        public string SubscriptionTopic { get; private set; }
        public Delivery Delivery { get; private set; }
        public DateTime Expires { get; private set; }

        public Subscription(SubscriptionManager manager, string subscriptionTopic, Delivery delivery, DateTime expires)
        {
            Manager = manager;
            SubscriptionTopic = subscriptionTopic;
            Delivery = delivery;
            Expires = expires;
        }
    }

    /// <summary>
    /// The manager of a subscription: its address, and the identifier it knows the subscription by.
    /// </summary>
    public class SubscriptionManager
    {
        public EndpointAddress EndpointAddress { get; private set; }
        public Identifier Identifier { get; private set; }

        public SubscriptionManager(EndpointAddress endpointAddress, Identifier identifier)
        {
            EndpointAddress = endpointAddress;
            Identifier = identifier;
        }
    }

    /// <summary>
    /// The identifier of a subscription.
    /// </summary>
    public class Identifier
    {
        public string Value { get; private set; }

        public Identifier(string value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// How and where the notifications of a subscription are delivered.
    /// </summary>
    public class Delivery
    {
        public string DeliveryMode { get; private set; }
        public EndpointAddress NotifyTo { get; private set; }

        public Delivery(string deliveryMode, EndpointAddress notifyTo)
        {
            DeliveryMode = deliveryMode;
            NotifyTo = notifyTo;
        }
    }
}
