/*
 * Operations the worker services pass through to a messaging client. Disposing ends the client,
 * which Shutdown does.
 */
using System;
using CloudStairsGateway.Domain.Wcf.InvocationData;

namespace CloudStairsGatewayClient.Domain
{
    public interface IMessagingClient : IMessageReceiver, IDisposable
    {
        void Publish(PublishData data);
        void Subscribe(SubscribeData data);

        void StartWithExplicitConnect(string clientId);

        void StartWithAutoReconnecting(string clientId);
    }
}
