/*
 * Builds the dependency container from the command-line arguments and the caller's
 * messaging-client factory, then runs the resolved worker until it stops.
 */
using CloudStairsGateway.Infrastructure;
using CloudStairsGatewayClient.Domain;

namespace CloudStairsGateway.ApplicationServices
{
    public class GatewayWorkerService
    {
        public void Run(string[] args, System.Func<RootBuilder.ConnectionDataStore, IMessagingClient> messegingClientFactory)
        {
            var root = new RootBuilder(args, messegingClientFactory);
            root.Root.Run();
        }
    }
}
