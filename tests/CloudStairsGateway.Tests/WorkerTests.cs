/*
 * Starts a real worker for each test through MainProcess and drives it through the worker's
 * services, as its main process would. xUnit builds a new instance for each test, so each test
 * gets its own worker and instance id. Dispose closes the host and kills a worker that is still
 * running after ten seconds. The tests check that the worker stays up, forwards only messages on
 * subscribed addresses, exits with 0 on Shutdown and exits with 254 once its main process is gone.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using CloudStairsGateway.Domain.Wcf.InvocationData;
using GatewayMaster;
using Xunit;

namespace CloudStairsGateway.Tests
{
    /// <summary>
    /// The worker process, started and driven as its main process does it.
    /// </summary>
    public class WorkerTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        private readonly MainProcess _main =
            new MainProcess(new ConnectionData("c1", "localhost", 1883, "user", "password"));

        public WorkerTests()
        {
            _main.Start(Timeout);
        }

        public void Dispose()
        {
            _main.Dispose();
            if (!_main.Worker.WaitForExit(10000))
                _main.Worker.Kill();
        }

        [Fact]
        public void Started_worker_announces_ready_and_keeps_running()
        {
            // The test passes when WaitForExit returns false, that is, when the worker is still
            // running 2.5 seconds after it announced it was ready.
            Assert.False(_main.Worker.WaitForExit(2500));
        }

        [Fact]
        public void Only_messages_to_subscribed_addresses_come_back()
        {
            var received = new List<string>();
            _main.MessageReceived += m => received.Add(m.Address + ": " + Encoding.UTF8.GetString(m.Message));

            _main.WorkerServices.StartWithExplicitConnect("c1");
            _main.WorkerServices.Subscribe(new SubscribeData("a/b", Timeout));
            _main.WorkerServices.Publish(new PublishData("x/y", Encoding.UTF8.GetBytes("nobody"), Timeout));
            _main.WorkerServices.Publish(new PublishData("a/b", Encoding.UTF8.GetBytes("hello"), Timeout));

            // There is no wait before the assert, so the message on a/b must have been forwarded
            // through NotifyReceivedMessage before Publish returns, and the one on x/y must not
            // have been forwarded at all.
            Assert.Equal(new[] { "a/b: hello" }, received);
        }

        [Fact]
        public void Shutdown_ends_the_worker_with_0()
        {
            try
            {
                _main.WorkerServices.Shutdown();
            }
            catch (CommunicationException)
            {
                // The worker exits as soon as Shutdown releases it, at times before its reply is sent.
            }

            Assert.True(_main.Worker.WaitForExit(5000));
            Assert.Equal(0, _main.Worker.ExitCode);
        }

        [Fact]
        public void Worker_whose_main_process_is_gone_exits_with_254()
        {
            _main.Dispose();

            Assert.True(_main.Worker.WaitForExit(5000));
            Assert.Equal(254, _main.Worker.ExitCode);
        }
    }
}
