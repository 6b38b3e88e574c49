/*
 * Arguments of a subscribe call: the address and a timeout. FakeMessegingClient in Program uses
 * only the address.
 */
using System;
using System.Runtime.Serialization;

namespace CloudStairsGateway.Domain.Wcf.InvocationData
{
    [DataContract]
    public class SubscribeData
    {
        public SubscribeData(string address, TimeSpan timeout)
        {
            Address = address;
            Timeout = timeout;
        }

        [DataMember]
        public string Address { get; private set; }

        [DataMember]
        public TimeSpan Timeout { get; private set; }
    }
}
