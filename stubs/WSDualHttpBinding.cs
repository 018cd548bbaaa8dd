// Stand-in for WCF's WSDualHttpBinding, compiled only by builds that are not on Windows (Windows keeps the
// real one). Mono's WSDualHttpBinding leaves CreateBindingElements unimplemented, so a host that uses it never
// opens. This one carries duplex SOAP messages over HTTP as a dual HTTP binding does: every message goes as an
// HTTP POST, the client listens on an HTTP address of its own (a free port on localhost) for the replies and
// callbacks that the service posts to it, and the service keeps one duplex session channel per client session.
// Messages are encoded by Mono's TextMessageEncodingBindingElement; no security and no reliable messaging.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;

namespace System.ServiceModel
{
    /// <summary>
    /// Unlike WCF's WSDualHttpBinding, this stub has only a parameterless constructor and none of
    /// its settings, such as ClientBaseAddress, Security or ReliableSession.
    /// </summary>
    public class WSDualHttpBinding : Binding
    {
        public override string Scheme { get { return "http"; } }

        public override BindingElementCollection CreateBindingElements()
        {
            // WCF's WSDualHttpBinding builds its stack from reliable session, composite duplex,
            // one-way, security and HTTP transport elements. This stub gives only a text encoder
            // and the transport defined below.
            return new BindingElementCollection { new TextMessageEncodingBindingElement(), new DualHttpTransportBindingElement() };
        }
    }

    class DualHttpTransportBindingElement : TransportBindingElement
    {
        public override string Scheme { get { return "http"; } }

        public override BindingElement Clone() { return new DualHttpTransportBindingElement(); }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) { return typeof(TChannel) == typeof(IDuplexSessionChannel); }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context) { return typeof(TChannel) == typeof(IDuplexSessionChannel); }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            return (IChannelFactory<TChannel>)new DualHttpChannelFactory(context.Binding, Encoder(context));
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // Mono's ServiceHost hands the endpoint's whole address here, with no relative part.
            return (IChannelListener<TChannel>)new DualHttpChannelListener(context.Binding, Encoder(context), context.ListenUriBaseAddress);
        }

        static MessageEncoder Encoder(BindingContext context)
        {
            return context.Binding.Elements.Find<MessageEncodingBindingElement>().CreateMessageEncoderFactory().Encoder;
        }

        /// <summary>
        /// Reads each POST that reaches the listener into a message and hands it on, until the listener closes.
        /// </summary>
        internal static void Serve(HttpListener http, MessageEncoder encoder, Action<Message> deliver)
        {
            http.Start();
            new Thread(() =>
            {
                for (HttpListenerContext context; (context = Accept(http)) != null;)
                {
                    try
                    {
                        var body = new MemoryStream();
                        context.Request.InputStream.CopyTo(body);
                        body.Position = 0;
                        deliver(encoder.ReadMessage(body, int.MaxValue, context.Request.ContentType));
                        context.Response.StatusCode = (int)HttpStatusCode.Accepted;
                    }
                    catch (Exception)
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        static HttpListenerContext Accept(HttpListener http)
        {
            try { return http.GetContext(); }
            catch (Exception) { return null; }
        }

        internal static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object state)
        {
            var task = Task.Factory.StartNew(_ => work(), state);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        internal static T End<T>(IAsyncResult result) { return ((Task<T>)result).GetAwaiter().GetResult(); }
    }

    class DualHttpChannelFactory : ChannelFactoryBase<IDuplexSessionChannel>
    {
        readonly MessageEncoder encoder;

        public DualHttpChannelFactory(IDefaultCommunicationTimeouts timeouts, MessageEncoder encoder) : base(timeouts) { this.encoder = encoder; }

        protected override IDuplexSessionChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            // A free port on localhost is this client's own address for replies and callbacks.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var local = new EndpointAddress("http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
            // WCF's binding takes the callback base address from ClientBaseAddress when one is
            // set. Here it is always a fresh loopback port, so only a service on the same machine
            // can post back to it.
            probe.Stop();
            return new DualHttpChannel(this, encoder, local, address, via, null);
        }

        protected override void OnOpen(TimeSpan timeout) { }
        /// <summary>
        /// Opening asynchronously throws NotSupportedException in this stub, whereas WCF's channel
        /// factories support the Begin/End forms.
        /// </summary>
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// The service's side: one HTTP listener on the endpoint address, and a session channel for each client
    /// address that posts to it, handed to the dispatcher when that client's first message arrives.
    /// </summary>
    class DualHttpChannelListener : ChannelListenerBase<IDuplexSessionChannel>
    {
        readonly MessageEncoder encoder;
        readonly Uri uri;
        readonly HttpListener http = new HttpListener();
        readonly BlockingCollection<IDuplexSessionChannel> accepted = new BlockingCollection<IDuplexSessionChannel>();
        readonly Dictionary<Uri, DualHttpChannel> sessions = new Dictionary<Uri, DualHttpChannel>();

        public DualHttpChannelListener(IDefaultCommunicationTimeouts timeouts, MessageEncoder encoder, Uri uri) : base(timeouts)
        {
            this.encoder = encoder;
            this.uri = uri;
            // Mono's metadata listener holds the host name on this port; the wildcard host still gets the POSTs.
            http.Prefixes.Add("http://*:" + uri.Port + uri.AbsolutePath.TrimEnd('/') + "/");
        }

        public override Uri Uri { get { return uri; } }

        void Deliver(Message message)
        {
            Uri client = message.Headers.ReplyTo.Uri;
            DualHttpChannel channel;
            lock (sessions)
            {
                if (!sessions.TryGetValue(client, out channel))
                {
                    if (message.Headers.Action == DualHttpChannel.CloseAction)
                        return;
                    channel = sessions[client] = new DualHttpChannel(this, encoder, new EndpointAddress(uri), new EndpointAddress(client), client, () => { lock (sessions) sessions.Remove(client); });
                    accepted.Add(channel);
                }
            }
            if (message.Headers.Action == DualHttpChannel.CloseAction)
                channel.Close();
            else
                channel.incoming.Add(message);
        }

        protected override void OnOpen(TimeSpan timeout) { DualHttpTransportBindingElement.Serve(http, encoder, Deliver); }

        protected override void OnClose(TimeSpan timeout) { OnAbort(); }

        protected override void OnAbort()
        {
            http.Close();
            accepted.CompleteAdding();
        }

        protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout)
        {
            IDuplexSessionChannel channel;
            accepted.TryTake(out channel, timeout);
            return channel;
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return DualHttpTransportBindingElement.Begin(() => OnAcceptChannel(timeout), callback, state);
        }

        protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result) { return DualHttpTransportBindingElement.End<IDuplexSessionChannel>(result); }

        /// <summary>
        /// Waiting for a channel, and opening or closing asynchronously, throw
        /// NotSupportedException here; WCF's channel listeners implement them.
        /// </summary>
        protected override bool OnWaitForChannel(TimeSpan timeout) { throw new NotSupportedException(); }
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override bool OnEndWaitForChannel(IAsyncResult result) { throw new NotSupportedException(); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotSupportedException(); }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndClose(IAsyncResult result) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// One end of a session: it posts what it sends to the other end's address and receives what the HTTP
    /// listener of its side hands it. At the client it owns that listener; closing it ends the session at the
    /// service too. Its session id is the client's address, the same at both ends.
    /// </summary>
    class DualHttpChannel : ChannelBase, IDuplexSessionChannel, IDuplexSession
    {
        internal const string CloseAction = "urn:WSDualHttpBinding/CloseSession";
        internal readonly BlockingCollection<Message> incoming = new BlockingCollection<Message>();
        readonly MessageEncoder encoder;
        readonly Uri via;
        readonly HttpListener http;
        readonly Action closed;

        public DualHttpChannel(ChannelManagerBase manager, MessageEncoder encoder, EndpointAddress local, EndpointAddress remote, Uri via, Action closed) : base(manager)
        {
            this.encoder = encoder;
            LocalAddress = local;
            RemoteAddress = remote;
            this.via = via;
            this.closed = closed;
            if (closed == null)
            {
                http = new HttpListener();
                http.Prefixes.Add(local.Uri.ToString());
            }
        }

        public EndpointAddress LocalAddress { get; private set; }
        public EndpointAddress RemoteAddress { get; private set; }
        public Uri Via { get { return via; } }
        public IDuplexSession Session { get { return this; } }
        public string Id { get { return (http != null ? LocalAddress : RemoteAddress).Uri.ToString(); } }

        public void Send(Message message, TimeSpan timeout)
        {
            ThrowIfDisposedOrNotOpen();
            Post(message, timeout);
        }

        void Post(Message message, TimeSpan timeout)
        {
            if (http != null)
                message.Headers.ReplyTo = LocalAddress;
            var request = (HttpWebRequest)WebRequest.Create(via);
            request.Method = "POST";
            request.Proxy = null;
            request.Timeout = (int)Math.Min(timeout.TotalMilliseconds, int.MaxValue);
            request.ContentType = encoder.ContentType;
            try
            {
                using (Stream body = request.GetRequestStream())
                    encoder.WriteMessage(message, body);
                request.GetResponse().Close();
            }
            catch (WebException e)
            {
                // As a WCF transport reports it: a timeout is a TimeoutException, any other failure a CommunicationException.
                throw e.Status == WebExceptionStatus.Timeout ? (Exception)new TimeoutException(e.Message, e) : new CommunicationException(e.Message, e);
            }
        }

        public void Send(Message message) { Send(message, DefaultSendTimeout); }

        public bool TryReceive(TimeSpan timeout, out Message message)
        {
            // Once closed, the channel ends the receive loops of Mono's dispatcher and duplex client.
            ThrowIfDisposed();
            return incoming.TryTake(out message, timeout);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
            if (http != null)
                DualHttpTransportBindingElement.Serve(http, encoder, incoming.Add);
        }

        protected override void OnClose(TimeSpan timeout)
        {
            if (http != null)
                Post(Message.CreateMessage(encoder.MessageVersion, CloseAction), timeout);
            OnAbort();
        }

        protected override void OnAbort()
        {
            if (http != null)
                http.Close();
            else
                closed();
            incoming.CompleteAdding();
        }

        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return DualHttpTransportBindingElement.Begin(() => { Message message; return TryReceive(timeout, out message) ? message : null; }, callback, state);
        }

        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            message = DualHttpTransportBindingElement.End<Message>(result);
            return message != null;
        }

        /// <summary>
        /// Of the messaging members, only Send, TryReceive and its Begin/End pair work in this
        /// stub. Blocking Receive, asynchronous sends, WaitForMessage and CloseOutputSession throw
        /// NotSupportedException, though WCF's duplex session channels implement them.
        /// </summary>
        public Message Receive() { throw new NotSupportedException(); }
        public Message Receive(TimeSpan timeout) { throw new NotSupportedException(); }
        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndSend(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginReceive(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public Message EndReceive(IAsyncResult result) { throw new NotSupportedException(); }
        public bool WaitForMessage(TimeSpan timeout) { throw new NotSupportedException(); }
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public bool EndWaitForMessage(IAsyncResult result) { throw new NotSupportedException(); }
        public void CloseOutputSession() { throw new NotSupportedException(); }
        public void CloseOutputSession(TimeSpan timeout) { throw new NotSupportedException(); }
        public IAsyncResult BeginCloseOutputSession(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginCloseOutputSession(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndCloseOutputSession(IAsyncResult result) { throw new NotSupportedException(); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndOpen(IAsyncResult result) { throw new NotSupportedException(); }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        protected override void OnEndClose(IAsyncResult result) { throw new NotSupportedException(); }
    }
}
