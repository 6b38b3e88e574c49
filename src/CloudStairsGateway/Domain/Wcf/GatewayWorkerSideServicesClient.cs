/*
 * Client for the worker's services, opened against the worker-hosted address of the same instance.
 * Start creates the channel, raises its operation timeout to 16 minutes, and installs delegates
 * that return and close it. Before Start, WorkerServices throws InvalidOperationException and
 * Dispose does nothing.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace CloudStairsGateway.Domain.Wcf
{
    public class GatewayWorkerSideServicesClient : IDisposable
    {
        private readonly Func<ChannelFactory<IGatewayWorkerSideServices>> _openChannel;
        private Func<IGatewayWorkerSideServices> _workerServices = () => throw new InvalidOperationException();
        private Action _dispose = () => { };

        public GatewayWorkerSideServicesClient(Settings settings, AddressService addressService,
            IBindingFactory bindingFactory)
        {
            var binding = bindingFactory.BuildBinding();
            _openChannel =
                () =>
                    new ChannelFactory<IGatewayWorkerSideServices>(binding,
                        addressService.BuildEndpointAddress(settings.Identifier, AddressType.HostedInWorker));
        }

        public void Start()
        {
            var factory = _openChannel();
            var channel = factory.CreateChannel();

            var c = (IContextChannel) channel;
            Trace.TraceInformation($"old timeout: {c.OperationTimeout}");
            // The operation timeout caps how long each call waits for the worker's reply. Sixteen
            // minutes replaces the binding's value, and both the old and new values are traced.
            c.OperationTimeout = TimeSpan.FromMinutes(16);
            Trace.TraceInformation($"new timeout: {c.OperationTimeout}");

            _workerServices = () => channel;
            _dispose = () =>
            {
                var cc = (ICommunicationObject) channel;
                // A faulted channel is aborted, because Close would throw on it. The factory is
                // closed afterwards either way.
                if (cc.State == CommunicationState.Faulted)
                    cc.Abort();
                else
                    cc.Close();
                factory.Close();
            };
        }

        public IGatewayWorkerSideServices WorkerServices
        {
            get { return _workerServices(); }
        }

        public void Dispose()
        {
            _dispose();
        }
    }
}
