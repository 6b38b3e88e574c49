// Stand-in for WCF's NetNamedPipeBinding, compiled into the worker only when it is not built on
// Windows. Mono's own NetNamedPipeBinding cannot carry this program's calls: its configuration
// constructor is not implemented, its buffered binding offers no channel the client can use, and in
// streamed mode it drops calls that share one channel. This class takes its place under the same
// name, so NetNamedPipeBindingFactory builds it unchanged.
//
// It carries the real WCF messages, encoded by BinaryMessageEncodingBindingElement, over
// System.IO.Pipes (Unix domain sockets under Mono), the pipe named after the address path. Each
// request opens its own connection and reads its reply on it, so concurrent calls on one channel
// each get their own reply. It reads no binding configuration, and it takes the security mode and
// ignores it (there are no Windows accounts to check).

using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.IO.Pipes;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace System.ServiceModel
{
    /// <summary>
    /// Unlike WCF's NetNamedPipeBinding, it has no Security, TransferMode, HostNameComparisonMode
    /// or TransactionFlow properties, so code that sets any of them does not compile against this
    /// class.
    /// </summary>
    internal class NetNamedPipeBinding : Binding
    {
        private readonly BinaryMessageEncodingBindingElement _encoding = new BinaryMessageEncodingBindingElement();
        private readonly PipeTransportBindingElement _transport = new PipeTransportBindingElement();

        /// <summary>
        /// WCF's constructor loads the named binding from the application's configuration; here
        /// every name throws ConfigurationErrorsException, even one that is configured.
        /// </summary>
        public NetNamedPipeBinding(string configurationName)
        {
            throw new ConfigurationErrorsException(
                $"There is no binding configuration named '{configurationName}': this stand-in reads none.");
        }

        public NetNamedPipeBinding(NetNamedPipeSecurityMode securityMode)
        {
        }

        /// <summary>
        /// WCF's ReaderQuotas also has a setter; here the quotas can only be changed through the
        /// returned object.
        /// </summary>
        public XmlDictionaryReaderQuotas ReaderQuotas => _encoding.ReaderQuotas;

        public long MaxReceivedMessageSize
        {
            get => _transport.MaxReceivedMessageSize;
            set => _transport.MaxReceivedMessageSize = value;
        }

        public long MaxBufferPoolSize
        {
            get => _transport.MaxBufferPoolSize;
            set => _transport.MaxBufferPoolSize = value;
        }

        public int MaxBufferSize
        {
            get => _transport.MaxBufferSize;
            set => _transport.MaxBufferSize = value;
        }

        public override string Scheme => "net.pipe";

        public override BindingElementCollection CreateBindingElements()
        {
            return new BindingElementCollection { _encoding, _transport };
        }

        private static int Milliseconds(TimeSpan timeout)
        {
            return timeout >= TimeSpan.FromMilliseconds(int.MaxValue) ? Timeout.Infinite : (int) timeout.TotalMilliseconds;
        }

        /// <summary>
        /// Runs work as the Begin half of a WCF Begin/End pair, on a thread of its own: the work
        /// blocks on a pipe, and blocked pool threads would hold up every other call.
        /// </summary>
        private static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object state)
        {
            var completion = new TaskCompletionSource<T>(state);
            new Thread(() =>
            {
                try
                {
                    completion.SetResult(work());
                }
                catch (Exception e)
                {
                    completion.SetException(e);
                }
                callback?.Invoke(completion.Task);
            }) { IsBackground = true }.Start();
            return completion.Task;
        }

        private static IAsyncResult Begin(Action work, AsyncCallback callback, object state)
        {
            return Begin(() => { work(); return true; }, callback, state);
        }

        private static T End<T>(IAsyncResult result)
        {
            return ((Task<T>) result).GetAwaiter().GetResult();
        }

        private class PipeTransportBindingElement : TransportBindingElement
        {
            public int MaxBufferSize { get; set; } = 65536;

            public PipeTransportBindingElement()
            {
            }

            private PipeTransportBindingElement(PipeTransportBindingElement other) : base(other)
            {
                MaxBufferSize = other.MaxBufferSize;
            }

            public override string Scheme => "net.pipe";

            public override BindingElement Clone()
            {
                return new PipeTransportBindingElement(this);
            }

            public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
            {
                // WCF's named pipe transport also builds duplex session channels; this one builds
                // only request channels for callers and reply channels for services, so a contract
                // that needs a session or a callback channel cannot run on it.
                return typeof(TChannel) == typeof(IRequestChannel);
            }

            public override bool CanBuildChannelListener<TChannel>(BindingContext context)
            {
                return typeof(TChannel) == typeof(IReplyChannel);
            }

            public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
            {
                return (IChannelFactory<TChannel>) new PipeChannelFactory(new Framing(this, context), context.Binding);
            }

            public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
            {
                var uri = new Uri(context.ListenUriBaseAddress, context.ListenUriRelativeAddress ?? "");
                return (IChannelListener<TChannel>) new PipeChannelListener(new Framing(this, context), context.Binding, uri);
            }
        }

        /// <summary>
        /// Writes and reads one message on a pipe: its length as 4 bytes, then the encoded message.
        /// </summary>
        private class Framing
        {
            private readonly MessageEncoder _encoder;
            private readonly long _maxSize;

            public Framing(PipeTransportBindingElement transport, BindingContext context)
            {
                var encoding = context.Binding.Elements.Find<MessageEncodingBindingElement>();
                _encoder = encoding.CreateMessageEncoderFactory().Encoder;
                _maxSize = Math.Min(transport.MaxReceivedMessageSize, transport.MaxBufferSize);
            }

            public static string PipeName(Uri address)
            {
                return address.AbsolutePath.Trim('/').Replace('/', '.');
            }

            public void Write(Stream pipe, Message message)
            {
                var body = new MemoryStream();
                _encoder.WriteMessage(message, body);
                try
                {
                    // A 4-byte length in machine byte order is not the .NET Message Framing
                    // protocol that WCF's net.pipe transport speaks, so this transport talks only
                    // to itself, not to a WCF endpoint on Windows.
                    pipe.Write(BitConverter.GetBytes((int) body.Length), 0, 4);
                    body.WriteTo(pipe);
                    pipe.Flush();
                }
                catch (IOException e)
                {
                    throw new CommunicationException(e.Message, e);
                }
            }

            public Message Read(Stream pipe)
            {
                var length = BitConverter.ToInt32(ReadExactly(pipe, 4), 0);
                if (length < 0 || length > _maxSize)
                    throw new QuotaExceededException($"The message size {length} is over the quota of {_maxSize} bytes.");
                return _encoder.ReadMessage(new MemoryStream(ReadExactly(pipe, length)), int.MaxValue);
            }

            private static byte[] ReadExactly(Stream pipe, int count)
            {
                var buffer = new byte[count];
                try
                {
                    for (var offset = 0; offset < count;)
                    {
                        var read = pipe.Read(buffer, offset, count - offset);
                        if (read == 0)
                            throw new CommunicationException("The pipe was closed before the whole message arrived.");
                        offset += read;
                    }
                }
                catch (IOException e)
                {
                    throw new CommunicationException(e.Message, e);
                }
                return buffer;
            }
        }

        private class PipeChannelFactory : ChannelFactoryBase<IRequestChannel>
        {
            public Framing Framing { get; }

            public PipeChannelFactory(Framing framing, IDefaultCommunicationTimeouts timeouts) : base(timeouts)
            {
                Framing = framing;
            }

            protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
            {
                return new PipeRequestChannel(this, address, via ?? address.Uri);
            }

            protected override void OnOpen(TimeSpan timeout)
            {
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => OnOpen(timeout), callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result)
            {
                End<bool>(result);
            }
        }

        /// <summary>
        /// A channel that holds nothing open between calls: opening and closing only change its state.
        /// </summary>
        private abstract class PipeChannel : ChannelBase
        {
            protected PipeChannel(ChannelManagerBase manager) : base(manager)
            {
            }

            protected override void OnOpen(TimeSpan timeout)
            {
            }

            protected override void OnClose(TimeSpan timeout)
            {
                OnAbort();
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => OnOpen(timeout), callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result)
            {
                End<bool>(result);
            }

            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => OnClose(timeout), callback, state);
            }

            protected override void OnEndClose(IAsyncResult result)
            {
                End<bool>(result);
            }
        }

        private class PipeRequestChannel : PipeChannel, IRequestChannel
        {
            private readonly Framing _framing;

            public PipeRequestChannel(PipeChannelFactory factory, EndpointAddress address, Uri via) : base(factory)
            {
                _framing = factory.Framing;
                RemoteAddress = address;
                Via = via;
            }

            public EndpointAddress RemoteAddress { get; }

            public Uri Via { get; }

            public Message Request(Message message)
            {
                return Request(message, DefaultSendTimeout);
            }

            public Message Request(Message message, TimeSpan timeout)
            {
                ThrowIfDisposedOrNotOpen();
                message.Headers.To = RemoteAddress.Uri;
                using (var pipe = new NamedPipeClientStream(".", Framing.PipeName(Via), PipeDirection.InOut))
                {
                    try
                    {
                        // Nobody waits long for a pipe: WCF on Windows fails at once when no one listens.
                        pipe.Connect(0);
                    }
                    catch (TimeoutException e)
                    {
                        throw new EndpointNotFoundException($"There was no endpoint listening at {Via}.", e);
                    }

                    var timedOut = false;
                    using (new Timer(_ =>
                    {
                        timedOut = true;
                        pipe.Dispose();
                    }, null, Milliseconds(timeout), Timeout.Infinite))
                    {
                        try
                        {
                            _framing.Write(pipe, message);
                            return _framing.Read(pipe);
                        }
                        catch (Exception e) when (timedOut)
                        {
                            throw new TimeoutException($"The request to {Via} got no reply within {timeout}.", e);
                        }
                    }
                }
            }

            public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
            {
                return BeginRequest(message, DefaultSendTimeout, callback, state);
            }

            public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => Request(message, timeout), callback, state);
            }

            public Message EndRequest(IAsyncResult result)
            {
                return End<Message>(result);
            }

            protected override void OnAbort()
            {
            }
        }

        /// <summary>
        /// Keeps one pipe instance waiting at all times and queues each connection it accepts.
        /// </summary>
        private class PipeChannelListener : ChannelListenerBase<IReplyChannel>
        {
            private readonly BlockingCollection<NamedPipeServerStream> _accepted =
                new BlockingCollection<NamedPipeServerStream>();
            private NamedPipeServerStream _waiting;
            private bool _stopped;

            public PipeChannelListener(Framing framing, IDefaultCommunicationTimeouts timeouts, Uri uri) : base(timeouts)
            {
                Framing = framing;
                Uri = uri;
            }

            public Framing Framing { get; }

            public override Uri Uri { get; }

            protected override void OnOpen(TimeSpan timeout)
            {
                // The first instance is made here, so a call made right after Open finds it.
                _waiting = Listen();
                new Thread(AcceptLoop) { IsBackground = true }.Start();
            }

            private NamedPipeServerStream Listen()
            {
                return new NamedPipeServerStream(Framing.PipeName(Uri), PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances);
            }

            private void AcceptLoop()
            {
                while (true)
                {
                    var pipe = _waiting;
                    var connected = true;
                    try
                    {
                        pipe.WaitForConnection();
                    }
                    catch (Exception)
                    {
                        // Disposed by Abort, or a connection that broke while it was made.
                        connected = false;
                    }

                    lock (_accepted)
                    {
                        if (_stopped)
                        {
                            pipe.Dispose();
                            return;
                        }
                        // The next instance waits before this connection is handed on.
                        _waiting = Listen();
                        if (connected)
                            _accepted.Add(pipe);
                        else
                            pipe.Dispose();
                    }
                }
            }

            protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
            {
                // Null when the listener closes, or when no call came within the timeout.
                return _accepted.TryTake(out var pipe, Milliseconds(timeout)) ? new PipeReplyChannel(this, pipe) : null;
            }

            protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => OnAcceptChannel(timeout), callback, state);
            }

            protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
            {
                return End<IReplyChannel>(result);
            }

            protected override bool OnWaitForChannel(TimeSpan timeout)
            {
                return SpinWait.SpinUntil(() => _accepted.Count > 0 || _accepted.IsCompleted, Milliseconds(timeout));
            }

            protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => OnWaitForChannel(timeout), callback, state);
            }

            protected override bool OnEndWaitForChannel(IAsyncResult result)
            {
                return End<bool>(result);
            }

            protected override void OnAbort()
            {
                // Stops listening at once: a later call finds no endpoint.
                lock (_accepted)
                {
                    _stopped = true;
                    _waiting?.Dispose();
                    _accepted.CompleteAdding();
                }
                while (_accepted.TryTake(out var pipe))
                    pipe.Dispose();
            }

            protected override void OnClose(TimeSpan timeout)
            {
                OnAbort();
            }

            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => OnClose(timeout), callback, state);
            }

            protected override void OnEndClose(IAsyncResult result)
            {
                End<bool>(result);
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => OnOpen(timeout), callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result)
            {
                End<bool>(result);
            }
        }

        /// <summary>
        /// One accepted connection, which carries one request and its reply. Closing the channel
        /// ends the connection, also while its request is being served.
        /// </summary>
        private class PipeReplyChannel : PipeChannel, IReplyChannel
        {
            private readonly PipeChannelListener _listener;
            private readonly NamedPipeServerStream _pipe;
            private int _received;

            public PipeReplyChannel(PipeChannelListener listener, NamedPipeServerStream pipe) : base(listener)
            {
                _listener = listener;
                _pipe = pipe;
            }

            public EndpointAddress LocalAddress => new EndpointAddress(_listener.Uri);

            public bool TryReceiveRequest(TimeSpan timeout, out RequestContext context)
            {
                context = null;
                if (Interlocked.Exchange(ref _received, 1) == 1)
                    return false;
                try
                {
                    context = new PipeRequestContext(this, _pipe, _listener.Framing);
                    return true;
                }
                catch (Exception)
                {
                    // A caller that went away before its request arrived: the connection is dropped.
                    _pipe.Dispose();
                    return false;
                }
            }

            public RequestContext ReceiveRequest()
            {
                return ReceiveRequest(DefaultReceiveTimeout);
            }

            public RequestContext ReceiveRequest(TimeSpan timeout)
            {
                return TryReceiveRequest(timeout, out var context) ? context : null;
            }

            public IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
            {
                return BeginReceiveRequest(DefaultReceiveTimeout, callback, state);
            }

            public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => ReceiveRequest(timeout), callback, state);
            }

            public RequestContext EndReceiveRequest(IAsyncResult result)
            {
                return End<RequestContext>(result);
            }

            public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => TryReceiveRequest(timeout, out var context) ? context : null, callback, state);
            }

            public bool EndTryReceiveRequest(IAsyncResult result, out RequestContext context)
            {
                context = End<RequestContext>(result);
                return context != null;
            }

            public bool WaitForRequest(TimeSpan timeout)
            {
                // IReplyChannel.WaitForRequest waits up to the timeout for a request to arrive;
                // here it returns at once and ignores the timeout: true until the channel's one
                // request has been taken and false after, whether or not bytes are waiting on the
                // pipe.
                return _received == 0;
            }

            public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return Begin(() => WaitForRequest(timeout), callback, state);
            }

            public bool EndWaitForRequest(IAsyncResult result)
            {
                return End<bool>(result);
            }

            protected override void OnAbort()
            {
                _pipe.Dispose();
            }
        }

        private class PipeRequestContext : RequestContext
        {
            private readonly PipeReplyChannel _channel;
            private readonly NamedPipeServerStream _pipe;
            private readonly Framing _framing;

            public PipeRequestContext(PipeReplyChannel channel, NamedPipeServerStream pipe, Framing framing)
            {
                _channel = channel;
                _pipe = pipe;
                _framing = framing;
                RequestMessage = framing.Read(pipe);
            }

            public override Message RequestMessage { get; }

            public override void Reply(Message message)
            {
                try
                {
                    _framing.Write(_pipe, message);
                }
                catch (Exception e) when (e is CommunicationException || e is ObjectDisposedException)
                {
                    // The caller has gone away, or timed out, so nobody waits for this reply. Mono's
                    // dispatcher does not catch a failed reply, and it would end the process.
                }
            }

            public override void Reply(Message message, TimeSpan timeout)
            {
                // The timeout is ignored, unlike WCF, where it bounds the reply; a reply here can
                // block for as long as writing to the pipe does.
                Reply(message);
            }

            public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state)
            {
                return Begin(() => Reply(message), callback, state);
            }

            public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state)
            {
                return BeginReply(message, callback, state);
            }

            public override void EndReply(IAsyncResult result)
            {
                End<bool>(result);
            }

            /// <summary>
            /// Ends the connection, and with it the channel, which carries no further request.
            /// </summary>
            public override void Close()
            {
                _channel.Close();
            }

            public override void Close(TimeSpan timeout)
            {
                Close();
            }

            public override void Abort()
            {
                _channel.Abort();
            }
        }
    }
}
