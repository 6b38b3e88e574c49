/*
 * Immutable address and payload of one received publish, turned into ReceivedMessageData for the
 * master.
 */
using System;

namespace CloudStairsGatewayClient.Domain
{
    public class MsgPublishEventArgs : EventArgs
    {
        public MsgPublishEventArgs(string address, byte[] message)
        {
            Address = address;
            Message = message;
        }

        public byte[] Message { get; }
        public string Address { get; }
    }
}
