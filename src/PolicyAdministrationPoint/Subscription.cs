using System;
using System.Runtime.Serialization;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary a decision point's subscription to the change notifications, as GetSubscriptions lists it.
    /// </summary>
    [DataContract]
    public class Subscription
    {
        private String _Manager;
        private String _Topic;
        private String _DeliveryMode;
        private String _NotifyTo;
        private DateTime _Expires;
        private String _Id;

        /// <summary>
        /// The address of the subscription manager that holds the subscription.
        /// </summary>
        [DataMember]
        public String Manager
        {
            get { return this._Manager; }
            set { this._Manager = value; }
        }

        [DataMember]
        public String Topic
        {
            get { return this._Topic; }
            set { this._Topic = value; }
        }

        [DataMember]
        public String DeliveryMode
        {
            get { return this._DeliveryMode; }
            set { this._DeliveryMode = value; }
        }

        [DataMember]
        public String NotifyTo
        {
            get { return this._NotifyTo; }
            set { this._NotifyTo = value; }
        }

        [DataMember]
        public DateTime Expires
        {
            get { return this._Expires; }
            set { this._Expires = value; }
        }

        /// <summary>
        /// The subscription's identifier, as SyncronizeAllSubscribers takes it.
        /// </summary>
        [DataMember]
        public String Id
        {
            get { return this._Id; }
            set { this._Id = value; }
        }

        /// <summary>
        /// Initialing Subscription
        /// </summary>
        public Subscription(string manager, string topic, string deliveryMode, string notifyTo, DateTime expires, string id)
        {
            this._Manager = manager;
            this._Topic = topic;
            this._DeliveryMode = deliveryMode;
            this._NotifyTo = notifyTo;
            this._Expires = expires;
            this._Id = id;
        }
    }
}
