/*
 * Defines the WCF contract the worker exposes to the master, plus an implementation that passes
 * each call through to one messaging client. The client is created lazily on first use through an
 * Owned factory, so building the service does not create it. Shutdown raises the event the host
 * relays to GatewayWorker and then disposes the client.
 */
using System;
using System.Diagnostics;
using Autofac.Features.OwnedInstances;
using CloudStairsGateway.Domain.Wcf.InvocationData;
using CloudStairsGatewayClient.Domain;

namespace CloudStairsGateway.Domain.Wcf
{
    [System.ServiceModel.ServiceContract]
    public interface IGatewayWorkerSideServices
    {
        [System.ServiceModel.OperationContract]
        void StartWithExplicitConnect(string clientId);

        [System.ServiceModel.OperationContract]
        void StartWithAutoReconnecting(string clientId);

        [System.ServiceModel.OperationContract]
        void Publish(PublishData data);

        [System.ServiceModel.OperationContract]
        void Subscribe(SubscribeData data);

       [System.ServiceModel.OperationContract]
        void Shutdown();
    }

    /// <summary>
    /// Abstraction GatewayWorker depends on. Start opens listening, and OnShutdownRequested reports
    /// a Shutdown call.
    /// </summary>
    public interface IGatewayWorkerSideServicesHost : IDisposable
    {
        event EventHandler OnShutdownRequested;
        void Start();
    }

    public class GatewayWorkerSideServices : IGatewayWorkerSideServices
    {
        private readonly Lazy<IMessagingClient> _client;

        public event EventHandler OnShutdownRequested;

        public GatewayWorkerSideServices(Func<Owned<IMessagingClient>> client)
        {
            // Lazy's default thread-safe mode means concurrent first calls create the client only
            // once.
            _client = new Lazy<IMessagingClient>(() => client().Value);
        }

        public void StartWithExplicitConnect(string clientId)
        {
            try
            {
                Trace.TraceInformation("StartWithExplicitConnect started");
                _client.Value.StartWithExplicitConnect(clientId);
                Trace.TraceInformation("StartWithExplicitConnect ended");
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        public void StartWithAutoReconnecting(string clientId)
        {
            try
            {
                Trace.TraceInformation("StartWithAutoReconnecting started");
                _client.Value.StartWithAutoReconnecting(clientId);
                Trace.TraceInformation("StartWithAutoReconnecting ended");
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Unlike the start operations, Publish and Subscribe let exceptions reach WCF, which
        /// returns them to the caller as faults.
        /// </summary>
        public void Publish(PublishData data)
        {
            Trace.TraceInformation("GatewayWorkerSideServices - publishing");
            _client.Value.Publish(data);
            Trace.TraceInformation("GatewayWorkerSideServices - published");
        }

        public void Subscribe(SubscribeData data)
        {
            _client.Value.Subscribe(data);
        }

        public void Shutdown()
        {
            // The event is raised before disposing, so the worker's wait is released even if
            // Dispose throws. If the client was never used, Value creates it only to dispose it.
            OnShutdownRequested?.Invoke(this, new EventArgs());
            _client.Value.Dispose();
        }
    }
}
