using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace WCFServiceNamespace
{
    public class CalculatorService : ICalculator
    {
        /// <summary>
        /// Private, so only WCF creates instances; each session gets its own object.
        /// </summary>
        private CalculatorService()
        {
            Initialize();
        }

        /// <summary>
        /// Only the first service instance attaches its callBack to the shared event, so one
        /// handler serves every subscriber.
        /// </summary>
        void Initialize()
        {
            lock (InstancedComm.GetInstance())
            {
                if (!InstancedComm.GetInstance().initialized)
                {
                    InstancedComm.GetInstance().CallbackEvent += new CallBackEventHandler(callBack);
                    InstancedComm.GetInstance().initialized = true;
                }
            }

        }

        ///<summary>
        /// Simple method to checking all clients and removing subscribers
        /// that have either closed their proxy connection or who have
        /// closed their proxy session.
        /// </summary>
        public void callBack(int callBacksMade)
        {
            // One round sends the same counter value to every subscribed client.
            WCFCallbackCaller(proxy => proxy.MakeACallback(callBacksMade));
        }
        
        ///<summary>
        /// Simple method to run through our known clients
        /// and call the callback ontop of all them
        /// </summary>
        /// 
        void WCFCallbackCaller(Action<ICallback> action)
        {
            // Iterates a copy so clients can be removed from the list during the loop; the list itself
            // is locked wherever it is read or changed, as clients subscribe on other threads.
            ICallback[] clients;
            lock (InstancedComm.GetInstance().subscribedClients)
            {
                clients = InstancedComm.GetInstance().subscribedClients.ToArray();
            }
            foreach (var proxy in clients)
            {
                try
                {
                    action(proxy);
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is CommunicationException || ex is TimeoutException)
                {
                    // A disposed, faulted or timed-out channel means the client has gone, so it is
                    // dropped and not called again.
                    lock (InstancedComm.GetInstance().subscribedClients)
                    {
                        InstancedComm.GetInstance().subscribedClients.RemoveAll(client => ReferenceEquals(client, proxy));
                    }
                }
            }
        }
        
        /// <summary>
        /// Registers the caller's callback channel once; calling again in the same session does not
        /// add a duplicate.
        /// </summary>
        public bool Subscribe()
        {
            InstancedComm.GetInstance().trz_service.TraceMsgInfo("Subscribing client...");
            try
            {
                // Throws outside a service call context, which is caught here and reported as
                // false.
                ICallback proxy = OperationContext.Current.GetCallbackChannel<ICallback>();
                lock (InstancedComm.GetInstance().subscribedClients)
                {
                    if (!InstancedComm.GetInstance().subscribedClients.Exists(SessionOf(proxy)))
                    {
                        InstancedComm.GetInstance().subscribedClients.Add(proxy);
                        InstancedComm.GetInstance().trz_service.TraceMsgInfo("Client added");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                InstancedComm.GetInstance().trz_service.TraceMsgInfo("Subscribe exception:" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns true even if the caller was not subscribed.
        /// </summary>
        public bool UnSubscribe()
        {
            try
            {
                ICallback proxy = OperationContext.Current.GetCallbackChannel<ICallback>();
                lock (InstancedComm.GetInstance().subscribedClients)
                {
                    if (InstancedComm.GetInstance().subscribedClients.Exists(SessionOf(proxy)))
                    {
                        InstancedComm.GetInstance().subscribedClients.RemoveAll(SessionOf(proxy));
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the entries of a caller's session by its session id: the callback proxies of one session
        /// need not be one object, nor equal to each other.
        /// </summary>
        static Predicate<ICallback> SessionOf(ICallback proxy)
        {
            return client => ((IContextChannel)client).SessionId == ((IContextChannel)proxy).SessionId;
        }

        public double Add(double n1, double n2)
        {
            double result = n1 + n2;
            return result;
        }

        public double Subtract(double n1, double n2)
        {
            double result = n1 - n2;
            return result;
        }

        public double Multiply(double n1, double n2)
        {
            double result = n1 * n2;
            return result;
        }

        public double Divide(double n1, double n2)
        {
            // Floating-point division: dividing by zero gives infinity or NaN, not an exception.
            double result = n1 / n2;
            return result;
        }
    }
}
