using System;
using System.ComponentModel;
using System.ServiceModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;

namespace WCFServiceNamespace
{
    public class Service1 : ServiceBase
    {
        ServiceHost selfHost = null;
        Thread mCallBackThread = null;
        private IContainer components = null;
   
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            startWCF();

            // Started after the host opens; the loop runs on its own thread so OnStart returns and
            // the service manager sees the start complete.
            mCallBackThread = new System.Threading.Thread(InstancedComm.GetInstance().doCallBacks);
            mCallBackThread.Start();
        }

        /// <summary>
        /// Opens the WCF host on port 8000 with a two-way HTTP binding and an HTTP metadata
        /// endpoint.
        /// </summary>
        private void startWCF()
        {
            
            try
            {
                //the http address of the services in the soap style ending in the namespace
                Uri BaseAddress = new Uri("http://localhost:8000/WCFServiceNamespace");

                //using WSDualHttpBinding to handle clients that sit behind a
                //firewall and to enable asynchronous calling.
                System.ServiceModel.WSDualHttpBinding ws = new WSDualHttpBinding();
                
                // The service type is given rather than an instance, so WCF creates
                // CalculatorService objects through its private constructor.
                selfHost = new ServiceHost(typeof(WCFServiceNamespace.CalculatorService), new System.Uri[] { BaseAddress });

                selfHost.AddServiceEndpoint(typeof(WCFServiceNamespace.ICalculator), ws, "WCFService");

                // Add mex (meta data exchange) endpoint to allow
                // "Add Service Reference" to automagically work
                System.ServiceModel.Description.ServiceMetadataBehavior serviceMetaData = new System.ServiceModel.Description.ServiceMetadataBehavior();
                // Lets clients fetch the service description over plain HTTP GET at the base
                // address.
                serviceMetaData.HttpGetEnabled = true;
                selfHost.Description.Behaviors.Add(serviceMetaData);

                //Open the hosted service self
                selfHost.Open();
                

                InstancedComm.GetInstance().trz_service.TraceMsgInfo("WCF service started");
            }
            catch (Exception e)
            {
                InstancedComm.GetInstance().trz_service.TraceMsgError("An exception occurred: " + e.Message);
                // On any startup failure the host is torn down so no half-open listener remains, and
                // the start fails so the service manager does not see the service as running.
                if (selfHost != null)
                {
                    selfHost.Abort();
                }
                throw;
            }
            
        }

        /// <summary>
        /// Closes the host first so no new calls arrive, then stops the callback loop.
        /// </summary>
        protected override void OnStop()
        {
            selfHost.Close();
            mCallBackThread.Abort();
            InstancedComm.GetInstance().trz_service.TraceMsgInfo("WCF service stoped");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
        
    }

}
