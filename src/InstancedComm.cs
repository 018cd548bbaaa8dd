using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.IO;
using System.Reflection;
using System.Configuration.Install;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;

namespace WCFServiceNamespace
{
    //Instancable class for sharing objects and data
    internal class InstancedComm
    {
        public TraceManager trz_service;
        private string strAppPath = null;

        //To check if event has been created or not
        public bool initialized = false;

        private static InstancedComm instance = null;

        //Keeps track of how many callbacks
        //the server has made.  Incremented each
        //time the server makes a callback and is
        //used as a parameter to the callback function.
        public int numCallbacksMade;

        /// <summary>
        /// Lazily creates the single shared instance; the lock keeps two threads from each building
        /// one and opening two logs.
        /// </summary>
        public static InstancedComm GetInstance()
        {
            lock (typeof(InstancedComm))
            {
                if (instance == null)
                    instance = new InstancedComm();
                return instance;
            }
        }
        /// <summary>
        /// The list of subscribed clients
        /// </summary>
        public List<ICallback> subscribedClients = new List<ICallback>();
        /// <summary>
        /// Builds the log manager for up to 10 files of 1024 KB each, written beside the entry
        /// executable.
        /// </summary>
        public InstancedComm()
        {
            int cantidadlogs = 10;
            int tamlog = 1024;

            // Uses the entry assembly's folder, so logs sit next to the program whatever the
            // working directory is.
            strAppPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            trz_service = new TraceManager("TrazaServicio", strAppPath,
              "WCFServiceLog_01" + ".log",
              cantidadlogs, tamlog);
            trz_service.TraceMsgInfo("WCF service starting...");
        }

        event CallBackEventHandler callBackEvent;
        public event CallBackEventHandler CallbackEvent
        {
            // Synchronized accessors keep concurrent subscriptions to the event from losing a
            // handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                callBackEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                callBackEvent -= value;
            }
        }

        //Go through the event chain making each callback.
        public void doCallBacks()
        {
            // Runs until the thread is aborted, firing one round of callbacks every ten seconds.
            for (; ; )
            {
                try
                {
                    if (InstancedComm.GetInstance().subscribedClients.Count > 0)
                    {
                        //cycle through the link
                        CallBackEventHandler temp = callBackEvent;

                        // If clients are subscribed but no handler is attached yet, temp is null;
                        // the exception is logged and the loop goes on.
                        Array.ForEach(temp.GetInvocationList(), callback =>

                        {
                            var handler = callback as CallBackEventHandler;
                            // Each handler runs asynchronously, so a slow client does not delay
                            // the ten-second cycle; the counter goes up once per handler per
                            // round.
                            handler.BeginInvoke(++InstancedComm.GetInstance().numCallbacksMade, result =>
                            {
                                try { handler.EndInvoke(result); }
                                catch (Exception err) { trz_service.TraceMsgInfo(err.ToString()); }
                            }, null);
                        });
                    }
                }
                catch (Exception err) {
                    trz_service.TraceMsgInfo(err.ToString());
                }
               
                // Ten-second interval between callback rounds.
                Thread.Sleep(10000);
            }
        }
    }

    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            //Create Instance of Service Process Installer
            ServiceProcessInstaller serviceProcessInstaller =
                               new ServiceProcessInstaller();

            //Create Instance of Service Installer
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The services run under the system account
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            // With the LocalSystem account no user name or password is used.
            serviceProcessInstaller.Username = null;
            serviceProcessInstaller.Password = null;

            // The Name of Service     
            serviceInstaller.DisplayName = "WCFTestHostService";
            // Start the service Automatically
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            // The Name of service
            serviceInstaller.ServiceName = "WCFTestHostService";

            // Add Installers to Collection
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
