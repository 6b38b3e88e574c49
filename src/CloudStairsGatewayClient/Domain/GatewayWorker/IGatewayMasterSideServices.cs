/*
 * Contract the master hosts for the worker. The worker fetches connection data, which also serves
 * as the heartbeat, reports each received message and announces readiness.
 */
using CloudStairsGateway.Domain.Wcf.InvocationData;

namespace CloudStairsGatewayClient.Domain.GatewayWorker
{
    [System.ServiceModel.ServiceContract]
    public interface IGatewayMasterSideServices
    {
        [System.ServiceModel.OperationContract]
        ConnectionData GetConnectionData();

        [System.ServiceModel.OperationContract]
        void NotifyReceivedMessage(ReceivedMessageData data);

        [System.ServiceModel.OperationContract]
        void NotifyWorkerReady();
    }
}
