/*
 * Runs one worker process's lifetime against a master process over WCF pipes. Run starts the
 * client to the master and fetches the connection data into the shared store. It then creates the
 * message processor, opens the worker's own service host, starts the heartbeat and tells the
 * master it is ready. After that it blocks until a Shutdown call completes the task source.
 */
using System;
using System.Threading.Tasks;
using CloudStairsGateway.Domain.Wcf;
using CloudStairsGateway.Domain.Wcf.GatewayMasterSide;
using CloudStairsGateway.Domain.Wcf.GatewayWorkerSide;
using CloudStairsGateway.Infrastructure;

namespace CloudStairsGateway.Domain
{
    public class GatewayWorker
    {
        private readonly IGatewayWorkerSideServicesHost _workerSideServiceHost;
        private readonly GatewayMasterSideServicesClient _masterSideServicesClient;
        private readonly Lazy<GatewayIncommingMessageProcessor> _incommingMessageProcessor;
        private readonly MasterHeartbeat _masterHeartbeat;
        private readonly RootBuilder.ConnectionDataStore _connectionDataStore;

        /// <summary>
        /// Completed only by the shutdown handler. Run waits on its task, so completing it is what
        /// lets Run return.
        /// </summary>
        private readonly TaskCompletionSource<object> _shutdownCompletionSource =
            new TaskCompletionSource<object>();

        public GatewayWorker(IGatewayWorkerSideServicesHost workerSideServiceHost,
            GatewayMasterSideServicesClient masterSideServicesClient,
            Lazy<GatewayIncommingMessageProcessor> incommingMessageProcessor,
            MasterHeartbeat masterHeartbeat, RootBuilder.ConnectionDataStore connectionDataStore)
        {
            _workerSideServiceHost = workerSideServiceHost;
            _masterSideServicesClient = masterSideServicesClient;
            _incommingMessageProcessor = incommingMessageProcessor;
            _masterHeartbeat = masterHeartbeat;
            _connectionDataStore = connectionDataStore;
        }

        public void Run()
        {
            try
            {
                // Subscribed before the host starts, so a Shutdown arriving right after opening is
                // not missed. A second Shutdown makes SetResult throw, because the source can
                // complete only once.
                _workerSideServiceHost.OnShutdownRequested += (s, e) => _shutdownCompletionSource.SetResult(new object());

                _masterSideServicesClient.Start();
                
                // Must come before the host opens. The messaging client factory reads this store
                // when it is first resolved, which creating the processor does.
                _connectionDataStore.Data = _masterSideServicesClient.MasterServices.GetConnectionData();
                // Created before the host opens, so received messages are forwarded from the start.
                _ = _incommingMessageProcessor.Value;
                _workerSideServiceHost.Start();
                _masterHeartbeat.Start();

                // Sent only after the host is open and the heartbeat runs, so the worker's
                // endpoint already accepts calls when the master hears of it.
                _masterSideServicesClient.MasterServices.NotifyWorkerReady();
               

                // Blocks the calling thread until a Shutdown call completes the source.
                _shutdownCompletionSource.Task.Wait();
            }
            catch (TaskCanceledException)
            {
            }
        }
    }
}
