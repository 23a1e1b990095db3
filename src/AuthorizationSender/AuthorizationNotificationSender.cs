using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using Lagash.Xacml.Core.Policy;
using MinoTia.Tracing;
using MinoTia.WSEventing;
using MinoTia.WSEventing.Common;

namespace MinoTia.Security.Authorization.AuthorizationSender
{
    /// <summary>
    /// A decision point as the sender sees it: a one-way receiver of whole messages.
    /// </summary>
    [ServiceContract]
    internal interface INotificationReceiver
    {
        [OperationContract(IsOneWay = true, Action = "*")]
        void Notify(Message message);
    }

    /// <summary>
    /// Sends policy documents to the subscribers (the decision points) of a configuration's
    /// subscription manager.
    /// </summary>
    public static class AuthorizationNotificationSender
    {
        /// <summary>
        /// The SOAP action of every notification.
        /// </summary>
        public const string NotifyAction = "urn:minotia.ro:security:authorization:notify";

        /// <summary>
        /// Writes doc as XACML and sends it as a one-way SOAP 1.1 message, the Policy element being
        /// the body, to the NotifyTo address of every subscription of the manager of config. A
        /// subscriber that cannot be reached is logged and skipped, so the others still get the
        /// document and the caller's change stands.
        /// </summary>
        public static void Notify(PolicyDocumentReadWrite doc, System.Configuration.Configuration config)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                StringBuilder xml = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    doc.WriteDocument(writer);

                BasicHttpBinding binding = new BasicHttpBinding();
                foreach (Subscription subscription in CommonSubscriptionManager.Manager(config).ListSubscriptions())
                {
                    ChannelFactory<INotificationReceiver> factory = new ChannelFactory<INotificationReceiver>(binding, subscription.Delivery.NotifyTo);
                    try
                    {
                        INotificationReceiver channel = factory.CreateChannel();
                        channel.Notify(Message.CreateMessage(MessageVersion.Soap11, NotifyAction, XmlReader.Create(new StringReader(xml.ToString()))));
                        ((IClientChannel)channel).Close();
                        factory.Close();
                    }
                    catch (Exception ex)
                    {
                        factory.Abort();
                        Trace.WriteLine(string.Format("Notify {0}: {1}", subscription.Delivery.NotifyTo.Uri, ex.Message));
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
    }
}
