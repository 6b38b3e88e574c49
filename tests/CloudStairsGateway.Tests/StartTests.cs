using System;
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
    }
}
