/*
 * Carries one message the messaging client received, with its address and payload, from the worker
 * to the master through NotifyReceivedMessage.
 */
using System.Runtime.Serialization;

namespace CloudStairsGateway.Domain.Wcf.InvocationData
{
    [DataContract]
    public class ReceivedMessageData
    {
        public ReceivedMessageData(string address, byte[] message)
        {
            Address = address;
            Message = message;
        }

        [DataMember]
        public string Address { get; private set; }

        [DataMember]
        public byte[] Message { get; private set; }
    }
}
