/*
 * Runs a private copy of the built host under mono for tests to call over WCF. The constructor
 * copies the build output into a fresh temp folder and picks a free loopback port. It then
 * rewrites the copied config's port and appSettings, launches the process, and waits for a line
 * starting with "Ready" before it creates the PAP channel. Dispose kills the process and deletes
 * the folder. HostFixture starts one host with default settings, which every class in the "host"
 * collection shares, and it is disposed once after them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using MinoTia.Security.Authorization.PolicyAdministrationPoint;
using Xunit;

namespace MinoTia.Security.Authorization.Tests
{
    /// <summary>
    /// The built host, copied to a folder of its own with a free port and the given appSettings,
    /// running under mono until disposed.
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        /// <summary>
        /// Both the executable and its ".config" file are found by this name in the copied folder.
        /// </summary>
        private const string HostExe = "MinoTia.Security.Authorization.Host.exe";
        private readonly Process process;
        private readonly string folder;
        /// <summary>
        /// Gathers stdout and stderr lines from handlers that can run on different threads, so it
        /// is locked, and it becomes the text of the start-failure exception.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        public string PapAddress { get; private set; }
        public string ManagerAddress { get; private set; }
        public IAdministrativeFunctions Pap { get; private set; }

        private HostProcess(IDictionary<string, string> appSettings)
        {
            // tests/Security.Tests/bin/CONFIGURATION/net48 -> src/Host/bin/CONFIGURATION/net48
            DirectoryInfo bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            // Five Parent steps lead from the test bin folder to the repository root, and the last
            // two folder names, configuration then framework, pick the host built in the same way.
            string built = Path.Combine(bin.Parent.Parent.Parent.Parent.Parent.FullName, "src", "Host", "bin", bin.Parent.Name, bin.Name);
            // A GUID-named folder gives each started host its own copy of the files.
            folder = Path.Combine(Path.GetTempPath(), "pap-host-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                // Strips the build folder and its separator to get the relative path, so
                // subfolders are recreated under the copy.
                string target = Path.Combine(folder, file.Substring(built.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            // Port 0 lets the system choose a free port, which is read and then released for the
            // host to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string configFile = Path.Combine(folder, HostExe + ".config");
            // Replaces each occurrence of the config's fixed port, as text, before parsing, so
            // every address in the file moves to the chosen port.
            XDocument config = XDocument.Parse(File.ReadAllText(configFile).Replace(":8731/", ":" + port + "/"));
            XElement settings = config.Root.Element("appSettings");
            foreach (KeyValuePair<string, string> setting in appSettings ?? new Dictionary<string, string>())
            {
                // Overwrites the value of an existing key, or appends a new add element when the
                // key is missing; a null dictionary changes nothing.
                XElement add = settings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == setting.Key);
                if (add == null)
                    settings.Add(add = new XElement("add", new XAttribute("key", setting.Key)));
                add.SetAttributeValue("value", setting.Value);
            }
            config.Save(configFile);

            PapAddress = "http://127.0.0.1:" + port + "/PolicyAdministrationPoint";
            ManagerAddress = "http://127.0.0.1:" + port + "/SubscriptionManager";

            ManualResetEvent ready = new ManualResetEvent(false);
            process = new Process();
            process.StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, HostExe) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = folder
            };
            // Stdout and stderr share this handler; a null line at end of stream is still
            // appended, and only a line starting with "Ready" releases the wait.
            DataReceivedEventHandler collect = delegate(object sender, DataReceivedEventArgs e)
            {
                lock (output) output.AppendLine(e.Data);
                if (e.Data != null && e.Data.StartsWith("Ready")) ready.Set();
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls in 100 ms steps for at most 600 steps, about a minute, and stops early if the
            // process exits.
            for (int i = 0; i < 600 && !ready.WaitOne(100); i++)
                if (process.HasExited)
                    break;
            // Checked once more with zero timeout, because the loop ends on exit as well as on
            // time; a failed start disposes so the copied folder is removed.
            if (!ready.WaitOne(0))
            {
                Dispose();
                throw new InvalidOperationException("The host did not start:\n" + output);
            }

            BasicHttpBinding binding = new BasicHttpBinding();
            // Lifts the receive limit so large replies are not rejected at the binding's default
            // maximum message size.
            binding.MaxReceivedMessageSize = int.MaxValue;
            Pap = new ChannelFactory<IAdministrativeFunctions>(binding, PapAddress).CreateChannel();
        }

        /// <summary>
        /// Starts a host with the App.config of src/Host, the given appSettings overriding its own.
        /// </summary>
        public static HostProcess Start(IDictionary<string, string> appSettings = null)
        {
            return new HostProcess(appSettings);
        }

        public void Dispose()
        {
            try
            {
                // Kills the process and then waits at most five seconds;
                // InvalidOperationException, which Process raises when it has no process to query,
                // is ignored so the folder is still deleted.
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            try
            {
                // Deletes recursively; an IOException leaves the folder in place instead of
                // failing the dispose.
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// One host with the default settings, shared by the tests of the "host" collection.
    /// </summary>
    public class HostFixture : IDisposable
    {
        public HostProcess Host { get; private set; }

        public HostFixture()
        {
            // The host starts here, so a failed start fails every test of the collection.
            Host = HostProcess.Start();
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    /// <summary>
    /// Ties the "host" name used by the classes' Collection attributes to one shared HostFixture;
    /// xUnit runs the tests of one collection one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
