/*
 * Process entry point. It logs its arguments and runs the worker with a factory that creates a
 * FakeMessegingClient. It exits with 0 after the worker returns or -1 when it throws.
 * FakeMessegingClient keeps subscriptions in memory and echoes a publish back as a received
 * message when its address is subscribed, so the message returns through the processor to the
 * master.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CloudStairsGateway.ApplicationServices;
using CloudStairsGateway.Infrastructure;
using CloudStairsGateway.Domain;
using CloudStairsGateway.Domain.Wcf.GatewayMasterSide;
using CloudStairsGateway.Domain.Wcf.InvocationData;
using CloudStairsGatewayClient.Domain;
using Autofac;

namespace CloudStairsGateway
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Trace.TraceInformation("started");
            
            Trace.TraceInformation(string.Join(",", args));

            var service = new GatewayWorkerService();

            try
            {
                service.Run(args, connectionDataStore =>
                {
                    // Called once, when the container first resolves IMessagingClient. Data must
                    // be set by then.
                    return new FakeMessegingClient(connectionDataStore.Data.Host);
                });
            }
            catch (Exception e)
            {
                Trace.TraceInformation(e.ToString());
                Environment.Exit(-1);
            }

            Trace.TraceInformation("ended");
            // Exit codes: 0 for a normal shutdown, -1 for a failure here, -2 from MasterHeartbeat.
            Environment.Exit(0);
        }

        private class FakeMessegingClient : IMessagingClient
        {
            /// <summary>
            /// Ordinal, case-sensitive address matching. Subscribing twice to the same address
            /// keeps one entry.
            /// </summary>
            private readonly HashSet<string> _subscriptions = new HashSet<string>();

            public FakeMessegingClient(string host)
            {
            }

            public void Dispose()
            {
            }

            private int _sentCount;

            public void Publish(PublishData data)
            {
                // Counts every call, including dropped ones: calls 1 to 2000 may echo, and from
                // call 2001 on nothing is raised.
                if (++_sentCount > 2000)
                    return;

                // Echoes synchronously on the publishing thread, so the master's
                // NotifyReceivedMessage completes before Publish returns.
                if (_subscriptions.Contains(data.Address))
                    OnMessagingMsgPublishReceived?.Invoke(new MsgPublishEventArgs(data.Address, data.Message));
            }

            public void Subscribe(SubscribeData data)
            {
                _subscriptions.Add(data.Address);
            }

            public void StartWithAutoReconnecting(string clientId)
            {
            }

            public void StartWithExplicitConnect(string clientId)
            {
            }

            public event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;
        }
    }
}
