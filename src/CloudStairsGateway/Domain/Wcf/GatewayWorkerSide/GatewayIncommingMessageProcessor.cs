/*
 * Forwards each message the messaging client raises to the master as a ReceivedMessageData call.
 * It keeps no state, and its only effect is the handler its constructor attaches, so forwarding
 * starts only once it is constructed.
 */
using CloudStairsGateway.Domain.Wcf.GatewayMasterSide;
using CloudStairsGateway.Domain.Wcf.InvocationData;
using CloudStairsGatewayClient.Domain;

namespace CloudStairsGateway.Domain.Wcf.GatewayWorkerSide
{
    public class GatewayIncommingMessageProcessor
    {
        public GatewayIncommingMessageProcessor(IMessagingClient client,
            GatewayMasterSideServicesClient masterSideServicesClient)
        {
            client.OnMessagingMsgPublishReceived += m =>
            {
                var data = new ReceivedMessageData(m.Address, m.Message);
                // Runs on the thread that raises the event. An exception from the master call
                // propagates back to that raiser.
                masterSideServicesClient.MasterServices.NotifyReceivedMessage(data);
            };
        }
    }
}
