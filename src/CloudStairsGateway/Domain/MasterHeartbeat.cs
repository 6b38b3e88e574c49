/*
 * Polls the master once a second, after a one-second delay, by calling GetConnectionData. Any
 * failure counts as loss of the master: it waits a second, logs the error and ends the whole
 * process with exit code -2.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CloudStairsGateway.Domain.Wcf.GatewayMasterSide;

namespace CloudStairsGateway.Domain
{
    public class MasterHeartbeat
    {
        private readonly GatewayMasterSideServicesClient _masterSideServicesClient;
        /// <summary>
        /// Held in a field so the timer stays referenced while running. Each Start call creates a
        /// new timer.
        /// </summary>
        private Timer _timer;

        public MasterHeartbeat(GatewayMasterSideServicesClient masterSideServicesClient)
        {
            _masterSideServicesClient = masterSideServicesClient;
        }

        public void Start()
        {
            _timer = new Timer(_ =>
            {
                try
                {
                    _masterSideServicesClient.MasterServices.GetConnectionData();
                }
                catch (Exception e)
                {
                    Thread.Sleep(1000);
                    Trace.TraceError(e.ToString());
                    Environment.Exit(-2);
                }
            }, null, 1000, 1000);
        }
    }
}
