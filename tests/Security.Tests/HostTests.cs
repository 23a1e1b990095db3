using System;
using System.ServiceModel;
using MinoTia.WSEventing;
using Xunit;

namespace MinoTia.Security.Authorization.Tests
{
    /// <summary>
    /// The host opens both endpoints on loopback, with the database and the directory behind
    /// the PAP.
    /// </summary>
    [Collection("host")]
    public class HostTests
    {
        private readonly HostProcess host;

        public HostTests(HostFixture fixture)
        {
            host = fixture.Host;
        }

        [Fact]
        public void HostOpensThePapAndTheSubscriptionManager()
        {
            Assert.NotEmpty(host.Pap.GetEntityTypes());
            Assert.Contains("contoso.test", host.Pap.GetDomains());
            ISubscriptionManager manager = new ChannelFactory<ISubscriptionManager>(new BasicHttpBinding(), host.ManagerAddress).CreateChannel();
            Assert.NotEmpty(manager.Subscribe("http://127.0.0.1:9/none/", "authorization", DateTime.UtcNow.AddSeconds(2)));
        }
    }
}
