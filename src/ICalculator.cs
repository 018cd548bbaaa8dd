using System;
using System.ServiceModel;
using System.Configuration.Install;
using System.ServiceProcess;


namespace WCFServiceNamespace
{
    /// <summary>
    /// Sessions are required so each client keeps one channel for its whole subscription, and the
    /// callback contract lets the service call clients back on that channel.
    /// </summary>
    [ServiceContract(Namespace = "http://WCFServiceNamespace", SessionMode = SessionMode.Required, CallbackContract = typeof(ICallback))]
    public interface ICalculator
    {
        /// <summary>
        /// Subscribe starts the session; other operations can run within it afterwards.
        /// </summary>
        [OperationContract(IsInitiating = true)]
        bool Subscribe();

        /// <summary>
        /// Not initiating, so UnSubscribe works only inside a session already opened by Subscribe.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        bool UnSubscribe();

        /// <summary>
        /// This method adds two doubles
        /// </summary>
        /// <returns>
        /// A double, the sum of two doubles
        /// </returns>
        [OperationContract]
        double Add(double n1, double n2);
        [OperationContract]
        double Subtract(double n1, double n2);
        [OperationContract]
        double Multiply(double n1, double n2);
        [OperationContract]
        double Divide(double n1, double n2);
    }

    public interface ICallback
    {
        /// <summary>
        /// One-way, so the service does not wait for a client reply when making a callback.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void MakeACallback(int callbacksMade);
    }
    //Delegate to serve as call back event handler
    public delegate void CallBackEventHandler(int callBacksMade);

}
