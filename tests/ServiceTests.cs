/*
 * Checks the built service from outside: installutil's run of its installer and the installer's
 * settings, start and stop as seen in the log, failure when port 8000 is taken, and the
 * calculator's arithmetic. It also checks the WSDL's operation names and the subscription
 * callbacks. Each service test starts a fresh RunningService in a using block, whose Dispose stops
 * the process if it is still running. Clients talk to it through RunningService.Connect, and a
 * Callbacks object counts what the service posts back.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceProcess;
using WCFServiceNamespace;
using Xunit;

namespace WCFService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void InstallUtilRunsTheServiceInstaller()
        {
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // block installutil while the test waits for it.
            var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe WCFService.exe") { WorkingDirectory = RunningService.Folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process installUtil = Process.Start(start))
            {
                string output = installUtil.StandardOutput.ReadToEnd();
                installUtil.WaitForExit();
                Assert.Equal(0, installUtil.ExitCode);
                Assert.Contains("OnAfterInstall", output);
                Assert.Contains("OnCommitted", output);
            }
            // The installer is also built in-process, so its account and service settings are
            // checked directly and not through a service manager.
            Installer[] installers = new WindowsServiceInstaller().Installers.Cast<Installer>().ToArray();
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
            ServiceInstaller service = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("WCFTestHostService", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }

        [Fact]
        public void StartOpensTheHostAndStopClosesIt()
        {
            using (var service = new RunningService())
            {
                Assert.Contains("WCF service started", RunningService.Log());
                service.Stop();
                Assert.Contains("WCF service stoped", RunningService.Log());
            }
        }

        [Fact]
        public void StartWithPortTakenLogsTheErrorAndFails()
        {
            // Takes port 8000 on loopback first, so the service cannot listen on that port when it
            // starts.
            var holder = new TcpListener(IPAddress.Loopback, 8000);
            holder.Start();
            try
            {
                using (var service = new RunningService())
                {
                    Assert.Contains("An exception occurred: ", RunningService.Log());
                    // The service process ends on its own after logging the exception. The using
                    // block then finds it no longer Running and skips Stop, which would wait for a
                    // SIGTERM handler that never comes.
                    Assert.True(RunningService.Eventually(() => !service.Running, 20));
                }
            }
            finally
            {
                // Frees port 8000 even when an assertion fails, since every other service test
                // needs it.
                holder.Stop();
            }
        }

        [Fact]
        public void CalculatorReturnsTheComputedDouble()
        {
            using (new RunningService())
            {
                ICalculator client = RunningService.Connect(new Callbacks());
                Assert.Equal(5.5, client.Add(2, 3.5));
                Assert.Equal(-1.5, client.Subtract(2, 3.5));
                Assert.Equal(7, client.Multiply(2, 3.5));
                Assert.Equal(0.5, client.Divide(2, 4));
                // These expect IEEE double results, not a fault: 1/0 gives positive infinity and
                // 0/0 gives NaN.
                Assert.Equal(double.PositiveInfinity, client.Divide(1, 0));
                Assert.True(double.IsNaN(client.Divide(0, 0)));
            }
        }

        [Fact]
        public void MetadataNamesTheCalculatorOperations()
        {
            using (new RunningService())
            {
                // The WSDL comes from the base address one level above the endpoint. Proxy is null
                // so no system proxy handles the localhost request.
                string wsdl = new WebClient { Proxy = null }.DownloadString("http://localhost:8000/WCFServiceNamespace?wsdl");
                foreach (string operation in new[] { "Subscribe", "UnSubscribe", "Add", "Subtract", "Multiply", "Divide" })
                    Assert.Contains("http://WCFServiceNamespace/ICalculator/" + operation + "\"", wsdl);
            }
        }

        [Fact]
        public void SubscriberReceivesACallbackEachRoundWithAGrowingCount()
        {
            using (new RunningService())
            {
                var callbacks = new Callbacks();
                ICalculator client = RunningService.Connect(callbacks);
                Assert.True(client.Subscribe());
                Assert.True(RunningService.Eventually(() => callbacks.Count >= 2, 35));
                Assert.True(callbacks.Received[1] > callbacks.Received[0]);
            }
        }

        [Fact]
        public void ClosedOrAbortedClientIsDroppedAndTheOthersStillGetCallbacks()
        {
            using (new RunningService())
            {
                var closing = new Callbacks();
                var staying = new Callbacks();
                ICalculator droppingClient = RunningService.Connect(new Callbacks());
                ICalculator closingClient = RunningService.Connect(closing);
                ICalculator stayingClient = RunningService.Connect(staying);
                Assert.True(droppingClient.Subscribe());
                Assert.True(closingClient.Subscribe());
                Assert.True(stayingClient.Subscribe());
                // Waiting for staying's first callback makes sure one round has run with all three
                // subscribed before two of them go.
                Assert.True(RunningService.Eventually(() => staying.Count == 1, 25));
                // A dropped connection: the client goes without telling the service, whose callbacks then fail.
                ((IClientChannel)droppingClient).Abort();
                // Mono's duplex client closes its channel, then waits out the timeout for a signal from its
                // receive loop that never comes, and ends Close with a TimeoutException.
                try { ((IClientChannel)closingClient).Close(TimeSpan.FromSeconds(5)); }
                catch (System.TimeoutException) { }
                // A second callback to staying shows that the service's next round went on past
                // the failed callback to the aborted client and past the closed one.
                Assert.True(RunningService.Eventually(() => staying.Count == 2, 25));
            }
        }

        [Fact]
        public void SubscribingTwiceInOneSessionGivesOneCallbackARound()
        {
            using (new RunningService())
            {
                var callbacks = new Callbacks();
                ICalculator client = RunningService.Connect(callbacks);
                Assert.True(client.Subscribe());
                Assert.True(client.Subscribe());
                Assert.True(RunningService.Eventually(() => callbacks.Count >= 2, 35));
                // If the second Subscribe had added a second entry, one round would deliver the
                // same count twice, and the first two values would be equal.
                Assert.NotEqual(callbacks.Received[0], callbacks.Received[1]);
            }
        }

        [Fact]
        public void UnSubscribeStopsCallbacksToThatClientOnly()
        {
            using (new RunningService())
            {
                var leaving = new Callbacks();
                var staying = new Callbacks();
                ICalculator leavingClient = RunningService.Connect(leaving);
                ICalculator stayingClient = RunningService.Connect(staying);
                Assert.True(leavingClient.Subscribe());
                Assert.True(stayingClient.Subscribe());
                Assert.True(RunningService.Eventually(() => staying.Count == 1 && leaving.Count == 1, 25));
                Assert.True(leavingClient.UnSubscribe());
                Assert.True(RunningService.Eventually(() => staying.Count == 2, 25));
                // After staying's second round, leaving still has only one callback, so none
                // reached it after UnSubscribe.
                Assert.Equal(1, leaving.Count);

                ICalculator neverSubscribed = RunningService.Connect(new Callbacks());
                Assert.Equal(3, neverSubscribed.Add(1, 2));
                Assert.True(neverSubscribed.UnSubscribe());
            }
        }
    }
}
