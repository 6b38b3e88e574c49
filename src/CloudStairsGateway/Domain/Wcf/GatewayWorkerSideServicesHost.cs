/*
 * Hosts the single GatewayWorkerSideServices object as a WCF service at this instance's
 * worker-hosted pipe address and relays its shutdown event outward. The constructor builds the
 * host without opening it. Start opens it, and Dispose closes it, or aborts it when it is faulted
 * or Close fails.
 */
using System;
using System.ServiceModel;

namespace CloudStairsGateway.Domain.Wcf
{
    public class GatewayWorkerSideServicesHost : IGatewayWorkerSideServicesHost
    {
        private ServiceHost _serviceHost;

        public event EventHandler OnShutdownRequested;

        public GatewayWorkerSideServicesHost(Settings settings, IBindingFactory bindingFactory, AddressService addressService, GatewayWorkerSideServices gatewayWorkerSideServices)
        {
            var binding = bindingFactory.BuildBinding();

            // Re-raises with the original sender, so subscribers see the services object as the
            // sender, not this host.
            gatewayWorkerSideServices.OnShutdownRequested +=
                (sender, e) => OnShutdownRequested?.Invoke(sender, e);

            // A host built around an existing object needs InstanceContextMode.Single, which the
            // statement below sets. All calls share this object and its one messaging client.
            _serviceHost = new ServiceHost(gatewayWorkerSideServices,
                addressService.BuildUriAddress(settings.Identifier, AddressType.HostedInWorker));

            _serviceHost
                .AddServiceEndpoint(typeof (IGatewayWorkerSideServices), binding, "");

            // Find returns the service behavior the host attaches for the service type. Without
            // Single here, Open would reject the supplied instance.
            _serviceHost
                .Description
                .Behaviors
                .Find<ServiceBehaviorAttribute>()
                .InstanceContextMode = InstanceContextMode.Single;
        }

        public void Start()
        {
            _serviceHost.Open();
        }

        public void Dispose()
        {
            if (_serviceHost == null)
                return;

            if (_serviceHost.State == CommunicationState.Faulted)
            {
                _serviceHost.Abort();
                return;
            }
            
            try
            {
                _serviceHost.Close();
            }
            catch
            {
                // A Close that times out or faults leaves the host open: Abort releases it.
                _serviceHost.Abort();
                // Rethrows the original Close exception after aborting, so callers still see the
                // failure.
                throw;
            }
        }
    }
}
