/*
 * Client for the master's services over a named pipe. The constructor only prepares a factory
 * delegate. Start creates the channel and swaps in delegates that return it and close it. Until
 * Start, MasterServices throws InvalidOperationException and Dispose does nothing.
 */
using System;
using System.ServiceModel;
using CloudStairsGatewayClient.Domain.GatewayWorker;

namespace CloudStairsGateway.Domain.Wcf.GatewayMasterSide
{
    public class GatewayMasterSideServicesClient : IDisposable
    {
        private readonly Func<ChannelFactory<IGatewayMasterSideServices>> _openChannel;
        private Func<IGatewayMasterSideServices> _masterServices = () => throw new InvalidOperationException();
        private Action _dispose = () => { };

        public GatewayMasterSideServicesClient(Settings settings, AddressService addressService, IBindingFactory bindingFactory)
        {
            var binding = bindingFactory.BuildBinding();
            
            // The binding is built once in the constructor and reused. The endpoint is the
            // master-hosted address for this instance.
            _openChannel = () => new ChannelFactory<IGatewayMasterSideServices>(binding, addressService.BuildEndpointAddress(settings.Identifier, AddressType.HostedInMaster));
        }

        public IGatewayMasterSideServices MasterServices
        {
            get { return _masterServices(); }
        }

        public void Start()
        {
            var factory = _openChannel();
            var channel = factory.CreateChannel();
            _masterServices = () => channel;
            _dispose = () =>
            {
                var c = (ICommunicationObject) channel;
                // A faulted channel cannot be closed gracefully, so it is aborted instead. The
                // factory is closed in both cases.
                if (c.State == CommunicationState.Faulted)
                    c.Abort();
                else
                    c.Close();
                factory.Close();
            };
        }

        public void Dispose()
        {
            _dispose();
        }
    }
}
