/*
 * Tests the PAP's change notifications from start to finish. Each test starts an in-process
 * DecisionPoint on a free loopback port and subscribes it at the host's subscription manager. It
 * then makes PAP calls over WCF and inspects the XACML policies the listener stored. Items and
 * Obligations flatten a policy's target and obligations into arrays of "attributeId=value"
 * strings, so assertions compare plain values. The listener stores a message before answering it,
 * so the tests check Received right after a PAP call without waiting. The last test calls
 * PolicyHelper directly and does not use the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Lagash.Xacml.Core.Policy;
using MinoTia.Security.Authorization.AuthorizationSender;
using MinoTia.Security.Authorization.PolicyAdministrationPoint;
using MinoTia.WSEventing;
using Xunit;

namespace MinoTia.Security.Authorization.Tests
{
    /// <summary>
    /// A decision point (an HttpListener on loopback) subscribes at the subscription manager,
    /// receives each change as a XACML 2.0 policy, is listed by GetSubscriptions and is replayed
    /// everything by SyncronizeAllSubscribers; and the rules these rest on.
    /// </summary>
    [Collection("host")]
    public class NotificationTests
    {
        /// <summary>
        /// The XACML 2.0 policy namespace; each element lookup below qualifies its names with it.
        /// </summary>
        private static readonly XNamespace X = "urn:oasis:names:tc:xacml:2.0:policy";
        /// <summary>
        /// The obligation id and attribute id of the notify-to obligation that the replay attaches
        /// to every message it sends.
        /// </summary>
        private const string NotifyTo = "urn:minotia.ro:security:authorization:obligation:notifyto";
        private const string EndpointId = "urn:minotia.ro:security:authorization:endpointid";
        private readonly HostProcess host;
        private readonly IAdministrativeFunctions pap;

        public NotificationTests(HostFixture fixture)
        {
            host = fixture.Host;
            pap = host.Pap;
        }

        /// <summary>
        /// A decision point: keeps the Policy of every notification it receives, in order.
        /// </summary>
        private sealed class DecisionPoint : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// The listener's callback thread and the test thread both use this list, and every
            /// access locks on the list itself.
            /// </summary>
            public readonly List<XElement> Received = new List<XElement>();
            public string Address { get; private set; }

            public DecisionPoint()
            {
                // Uses the same free-port probe as the host; HttpListener needs a prefix that ends
                // in a slash.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/pdp/";
                probe.Stop();
                listener.Prefixes.Add(Address);
                listener.Start();
                // Waits for one request at a time, and each callback starts the next wait.
                listener.BeginGetContext(OnRequest, null);
            }

            private void OnRequest(IAsyncResult result)
            {
                HttpListenerContext context;
                try
                {
                    // EndGetContext throws once Dispose has closed the listener; the callback then
                    // returns without starting another wait, which ends the loop.
                    context = listener.EndGetContext(result);
                }
                catch (Exception)
                {
                    return;
                }
                // Starts the next wait before handling this request, so another notification can
                // arrive while this one is parsed.
                listener.BeginGetContext(OnRequest, null);
                // kept before the answer, so it is there when the PAP call that sent it returns
                XElement policy = XDocument.Load(context.Request.InputStream).Descendants(X + "Policy").Single();
                lock (Received)
                    Received.Add(policy);
                // Answers 202 Accepted with no body.
                context.Response.StatusCode = 202;
                context.Response.Close();
            }

            public XElement[] Policies(string policyId)
            {
                // Returns, under the lock, a snapshot in arrival order of the policies whose
                // PolicyId names the PAP operation, so it can be enumerated while messages keep
                // arriving.
                lock (Received)
                    return Received.Where(p => (string)p.Attribute("PolicyId") == policyId).ToArray();
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        private string Subscribe(string notifyTo, DateTime expires)
        {
            // Creates a new channel on each call; the topic is always "authorization" and the
            // returned string is the subscription id.
            return new ChannelFactory<ISubscriptionManager>(new BasicHttpBinding(), host.ManagerAddress).CreateChannel().Subscribe(notifyTo, "authorization", expires);
        }

        private static string Unique(string prefix)
        {
            // Takes the first 12 hex digits of a fresh GUID, so names created in earlier runs on
            // the same database do not collide.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// The Subject, Resource or Action items of a policy's target, each as its matches
        /// "attributeId=value".
        /// </summary>
        private static string[][] Items(XElement policy, string item)
        {
            // Each matching item becomes one array with an entry per match, taking the AttributeId
            // from the match's last child and the value from its AttributeValue; a Subject with
            // two matches gives {"roleId=R", "roleName=N"}.
            return policy.Element(X + "Target").Descendants(X + item)
                .Select(i => i.Elements().Select(m => (string)m.Elements().Last().Attribute("AttributeId") + "=" + (string)m.Element(X + "AttributeValue")).ToArray())
                .ToArray();
        }

        /// <summary>
        /// Each obligation as its id, its FulfillOn and its assignments "attributeId=value".
        /// </summary>
        private static string[][] Obligations(XElement policy)
        {
            // Each obligation gives one array of its id, then its FulfillOn, then its assignments
            // in order, for example {"urn:a", "Permit", "x=1"}; the assignment value is the
            // element's text.
            return policy.Descendants(X + "Obligation")
                .Select(o => new[] { (string)o.Attribute("ObligationId"), (string)o.Attribute("FulfillOn") }
                    .Concat(o.Elements(X + "AttributeAssignment").Select(a => (string)a.Attribute("AttributeId") + "=" + a.Value)).ToArray())
                .ToArray();
        }

        [Fact]
        public void SubscriptionIsListedUntilItExpires()
        {
            using (DecisionPoint pdp = new DecisionPoint())
            {
                DateTime expires = DateTime.UtcNow.AddMinutes(5);
                string id = Subscribe(pdp.Address, expires);
                // Subscribe accepts an expiry already in the past, but that subscription must not
                // appear in the listing.
                string expired = Subscribe(pdp.Address, DateTime.UtcNow.AddMinutes(-1));

                PolicyAdministrationPoint.Subscription s = pap.GetSubscriptions().Single(x => x.Id == id);
                Assert.Equal(host.ManagerAddress, s.Manager);
                Assert.Equal("authorization", s.Topic);
                // The delivery mode must equal the manager's push constant.
                Assert.Equal(SubscriptionManagerService<MinoTia.WSEventing.Adapters.MemoryStorageAdapter>.PushDeliveryMode, s.DeliveryMode);
                Assert.Equal(pdp.Address, s.NotifyTo);
                // Converted to UTC and compared within a second rather than exactly.
                Assert.True(Math.Abs((s.Expires.ToUniversalTime() - expires).TotalSeconds) < 1);
                Assert.DoesNotContain(pap.GetSubscriptions(), x => x.Id == expired);
            }
        }

        [Fact]
        public void ChangesArriveAsXacmlPoliciesWithTheValuesSent()
        {
            using (DecisionPoint pdp = new DecisionPoint())
            {
                Subscribe(pdp.Address, DateTime.UtcNow.AddMinutes(5));
                string roleName = Unique("role");
                string role = pap.AddRole(roleName, "");
                string op1 = pap.AddOperation(Unique("op"), "");
                string op2 = pap.AddOperation(Unique("op"), "");
                string task = pap.AddTask(Unique("task"), "");
                pap.AssignOperations(new List<string> { op1, op2 }, task);
                string ext = Unique("ext");
                pap.GrantPermission("app|" + ext, op1, role);

                // AddRole's subject is one Subject with two matches, the new id followed by the
                // name.
                Assert.Contains(pdp.Policies("AddRole"), p => Items(p, "Subject").Single().SequenceEqual(new[] { "roleId=" + role, "roleName=" + roleName }));
                // AssignOperations: the task pair, then one pair per operation, each its own Action
                XElement assign = pdp.Policies("AssignOperations").Single(p => Items(p, "Action")[0][0] == "taskId=" + task);
                Assert.Equal(new[] { new[] { "taskId=" + task }, new[] { "operationId=" + op1 }, new[] { "operationId=" + op2 } }, Items(assign, "Action"));
                // The resource string is split at the bar into two matches, the root first and
                // then the extension.
                XElement grant = pdp.Policies("GrantPermission").Single(p => Items(p, "Resource")[0][1] == "resourceExtension=" + ext);
                Assert.Equal(new[] { new[] { "resourceRoot=app", "resourceExtension=" + ext } }, Items(grant, "Resource"));
                Assert.Equal(new[] { new[] { "roleId=" + role } }, Items(grant, "Subject"));
                // GrantPermission reports the operation under actionId, not operationId.
                Assert.Equal(new[] { new[] { "actionId=" + op1 } }, Items(grant, "Action"));
            }
        }

        [Fact]
        public void AnUnreachableSubscriberIsSkippedAndTheChangeStands()
        {
            using (DecisionPoint pdp = new DecisionPoint())
            {
                // An address where nothing is expected to answer is subscribed beside the real
                // listener; the update must still succeed, be stored and be delivered.
                Subscribe("http://127.0.0.1:1/pdp/", DateTime.UtcNow.AddMinutes(1));
                Subscribe(pdp.Address, DateTime.UtcNow.AddMinutes(5));
                string role = pap.AddRole(Unique("role"), "");
                string name = Unique("renamed");

                Assert.True(pap.UpdateRole(role, name, ""));
                Assert.Equal(role, pap.GetRoleByName(name).Id);
                Assert.Contains(pdp.Policies("UpdateRole"), p => Items(p, "Subject").Single().SequenceEqual(new[] { "roleId=" + role, "roleName=" + name }));
            }
        }

        [Fact]
        public void SynchronizeReplaysClearAllThenTheStoredStateToTheListedSubscriptions()
        {
            // This state is created before the listener subscribes, so it can only reach the
            // listener through the replay.
            string op = pap.AddOperation(Unique("op"), "");
            string task = pap.AddTask(Unique("task"), "");
            pap.AssignOperations(new List<string> { op }, task);
            string role = pap.AddRole(Unique("role"), "");
            // A random subauthority gives this run a user id that no earlier run used.
            string sid = "S-1-5-21-" + new Random(Guid.NewGuid().GetHashCode()).Next(1, int.MaxValue) + "-7-1001";
            pap.AssignUser(sid, role);
            string ext = Unique("ext");
            pap.GrantPermission("app|" + ext, op, role);

            using (DecisionPoint pdp = new DecisionPoint())
            {
                string id = Subscribe(pdp.Address, DateTime.UtcNow.AddMinutes(5));
                // This id has no subscription behind it, yet it is still echoed as an obligation
                // on every message.
                string other = Guid.NewGuid().ToString();
                pap.SyncronizeAllSubscribers(new List<string> { id, other });

                List<XElement> all;
                // Takes a snapshot under the lock in arrival order, because the assertions check
                // that order.
                lock (pdp.Received)
                    all = pdp.Received.ToList();
                Assert.Equal("ClearAll", (string)all[0].Attribute("PolicyId"));
                // the notifyto obligation: one obligation per listed subscription, on every message
                string[][] notifyTo = { new[] { NotifyTo, "Deny", EndpointId + "=" + id }, new[] { NotifyTo, "Deny", EndpointId + "=" + other } };
                // The obligations follow the order of the listed ids, each with FulfillOn Deny.
                Assert.All(all, p => Assert.Equal(notifyTo, Obligations(p)));

                // Gives the index of the first message with that PolicyId whose named item holds
                // every expected match, or -1 when none does.
                Func<string, string, string[], int> index = (policyId, item, matches) => all.FindIndex(p => (string)p.Attribute("PolicyId") == policyId && Items(p, item).Any(i => matches.All(i.Contains)));
                int addOperation = index("AddOperation", "Action", new[] { "operationId=" + op });
                int addTask = index("AddTask", "Action", new[] { "taskId=" + task });
                int assign = index("AssignOperations", "Action", new[] { "taskId=" + task });
                int addRole = index("AddRole", "Subject", new[] { "roleId=" + role });
                int member = index("AssignUser", "Subject", new[] { "userId=" + sid, "roleId=" + role });
                // The replay sends grants as InsertPermissionForResourceAndOperation messages, not
                // as GrantPermission.
                int permission = index("InsertPermissionForResourceAndOperation", "Resource", new[] { "resourceRoot=app", "resourceExtension=" + ext });
                // Operations and tasks come before their assignment, then roles, then memberships,
                // then permissions; addOperation must be above 0 because ClearAll is at 0, and a
                // failure reports all the indices.
                Assert.True(0 < addOperation && addOperation < assign && addTask < assign && assign < addRole && addRole < member && member < permission,
                    string.Join(",", addOperation, addTask, assign, addRole, member, permission));
                // The assignment's second Action item holds the single operation.
                Assert.Equal(new[] { "operationId=" + op }, Items(all[assign], "Action")[1]);
            }
        }

        [Fact]
        public void AddObligationsReturnsACopyWithTheObligationsInOrder()
        {
            PolicyElementReadWrite policy = PolicyHelper.CreatePolicySubject("P", 2, "roleId", "r");
            PolicyElementReadWrite copy = PolicyHelper.AddObligations(policy, PolicyHelper.CreateObligations("urn:a", Effect.Permit, 2, "x", "1", "y", "2"));

            // The source policy gains no obligations, because AddObligations builds a new policy.
            Assert.Empty(policy.Obligations);
            Assert.Equal("P", copy.Id);
            // The target is shared by reference, not cloned.
            Assert.Same(policy.Target, copy.Target);
            // an empty rule collection is passed on as null
            Assert.Null(copy.Rules);
            StringBuilder xml = new StringBuilder();
            // Writes the copy as a full XACML document and parses it again, so the same flattening
            // helpers can check it.
            using (XmlWriter writer = XmlWriter.Create(xml))
                PolicyHelper.CreatePolicyDocument(copy).WriteDocument(writer);
            XElement written = XElement.Parse(xml.ToString());
            // There is one obligation per name-value pair, each carrying the shared id and effect,
            // in the order given.
            Assert.Equal(new[] { new[] { "urn:a", "Permit", "x=1" }, new[] { "urn:a", "Permit", "y=2" } }, Obligations(written));
            Assert.Equal(new[] { new[] { "roleId=r" } }, Items(written, "Subject"));
        }
    }
}
