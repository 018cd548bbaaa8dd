using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using WCFServiceNamespace;
using Xunit;

// Each service test holds port 8000, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WCFService.Tests
{
    /// <summary>
    /// The built WCFService.exe started as the README starts it: mono-service runs Service1.OnStart, and
    /// SIGTERM to the pid in the lock file runs OnStop. The log is read where the service writes it.
    /// </summary>
    sealed class RunningService : IDisposable
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(ICalculator).Assembly.Location);
        static readonly string LogFile = Path.Combine(Folder, "WCFServiceLog_01.log");
        static readonly string LockFile = Path.Combine(Folder, "WCFService.lock");
        readonly Process process;

        public RunningService()
        {
            foreach (string log in Directory.GetFiles(Folder, "WCFServiceLog_*.log"))
                File.Delete(log);
            // Left behind by a service that did not stop through OnStop, it would keep mono-service from starting.
            File.Delete(LockFile);
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + LockFile + " WCFService.exe") { WorkingDirectory = Folder, UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(start);
            Assert.True(Eventually(() => Log().Contains("WCF service started") || Log().Contains("An exception occurred"), 20), Log());
        }

        public static string Log()
        {
            return File.Exists(LogFile) ? Read(LogFile) : "";
        }

        /// <summary>
        /// Reads a log file that a trace listener still holds open for writing.
        /// </summary>
        public static string Read(string file)
        {
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public void Stop()
        {
            // mono-service catches SIGTERM only once OnStart has returned; before that, SIGTERM ends it without OnStop.
            string pid = File.ReadAllText(LockFile).Trim();
            Assert.True(Eventually(() => File.ReadAllLines("/proc/" + pid + "/status").Any(line => line.StartsWith("SigCgt:") && (Convert.ToUInt64(line.Substring(7).Trim(), 16) & 0x4000) != 0), 10));
            Process.Start("kill", "-TERM " + pid).WaitForExit();
            Assert.True(process.WaitForExit(20000));
        }

        public void Dispose()
        {
            if (Running)
                Stop();
        }

        public bool Running
        {
            get { return !process.HasExited; }
        }

        public static bool Eventually(Func<bool> condition, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        public static ICalculator Connect(ICallback callback)
        {
            return new DuplexChannelFactory<ICalculator>(new InstanceContext(callback), new WSDualHttpBinding(),
                new EndpointAddress("http://localhost:8000/WCFServiceNamespace/WCFService")).CreateChannel();
        }
    }

    class Callbacks : ICallback
    {
        public readonly List<int> Received = new List<int>();

        public void MakeACallback(int callbacksMade)
        {
            lock (Received)
                Received.Add(callbacksMade);
        }

        public int Count
        {
            get { lock (Received) return Received.Count; }
        }
    }
}
