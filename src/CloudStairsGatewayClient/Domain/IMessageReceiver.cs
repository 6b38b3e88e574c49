/*
 * Exposes the event a messaging client raises for each incoming publish.
 */
using System;
using CloudStairsGatewayClient.Domain;

namespace CloudStairsGatewayClient.Domain
{
   public interface IMessageReceiver
    {
        event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;
    }
}
