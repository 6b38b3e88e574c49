/*
 * Checks how the worker treats its command line. A call with no argument or with two arguments
 * throws ArgumentException. A call with a non-GUID argument may throw its error wrapped, as long
 * as the innermost exception is a FormatException. A worker started as its own process with a
 * fresh GUID that no main process serves must exit with 255 within five seconds and print
 * EndpointNotFoundException.
 */
using System;
using System.Diagnostics;
using System.IO;
using CloudStairsGateway.ApplicationServices;
using Xunit;

namespace CloudStairsGateway.Tests
{
    public class StartTests
    {
        private static void Run(params string[] args)
        {
            new GatewayWorkerService().Run(args, _ => throw new InvalidOperationException("no client before start"));
        }

        [Fact]
        public void Arguments_other_than_one_guid_are_refused()
        {
            Assert.Throws<ArgumentException>(() => Run());
            Assert.Throws<ArgumentException>(() => Run(Guid.NewGuid().ToString(), "extra"));

            var e = Assert.ThrowsAny<Exception>(() => Run("notaguid"));
            Assert.IsType<FormatException>(e.GetBaseException());
        }

        [Fact]
        public void Worker_without_main_process_exits_with_255_at_once()
        {
            var worker = Process.Start(new ProcessStartInfo("mono",
                $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudStairsGateway.exe")}\" {Guid.NewGuid()}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The output is read to its end before the wait, so a full output pipe cannot block
            // the worker; ReadToEnd returns only once the worker closes its output.
            var output = worker.StandardOutput.ReadToEnd();

            Assert.True(worker.WaitForExit(5000));
            Assert.Equal(255, worker.ExitCode);
            Assert.Contains("EndpointNotFoundException", output);
        }
    }
}
