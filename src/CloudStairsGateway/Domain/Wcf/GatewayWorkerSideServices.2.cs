using System;
using CloudStairsGateway.Domain.Wcf.InvocationData;

namespace CloudStairsGateway.Domain.Wcf
{
    /// <summary>
    /// Calls the main process makes on this worker. The address name and contract must match on
    /// both sides.
    /// </summary>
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

    public interface IGatewayWorkerSideServicesHost : IDisposable
    {
        event EventHandler OnShutdownRequested;
        void Start();
    }
}
