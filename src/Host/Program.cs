using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using MinoTia.Security.Authorization.PolicyAdministrationPoint;
using MinoTia.WSEventing;

namespace MinoTia.Security.Authorization.Host
{
    /// <summary>
    /// The console host: opens the Policy Administration Point and its subscription manager with
    /// the endpoints of this program's App.config, and runs until it is stopped.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };

            ServiceHost pap = new ServiceHost(typeof(AdministrativeFunctions));
            ServiceHost manager = new ServiceHost(CommonSubscriptionManager.Manager(System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)));
            pap.Open();
            manager.Open();
            foreach (ServiceHost host in new ServiceHost[] { pap, manager })
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                    Console.WriteLine("Listening at {0}", endpoint.Address.Uri);
            Console.WriteLine("Ready; press Ctrl+C to stop.");

            stop.WaitOne();
            manager.Close();
            pap.Close();
        }
    }
}
