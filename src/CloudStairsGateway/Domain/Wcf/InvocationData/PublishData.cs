/*
 * Arguments of a publish call from master to worker: the address, the payload bytes and a timeout,
 * serialized as a WCF data contract. The byte array is stored by reference.
 */
using System;
using System.Runtime.Serialization;

namespace CloudStairsGateway.Domain.Wcf.InvocationData
{
    [DataContract]
    public class PublishData
    {
        public PublishData(string address, byte[] message, TimeSpan timeout)
        {
            Address = address;
            Message = message;
            Timeout = timeout;
        }

        [DataMember]
        public string Address { get; private set; }

        [DataMember]
        public byte[] Message { get; private set; }

        [DataMember]
        public TimeSpan Timeout { get; private set; }
    }
}
