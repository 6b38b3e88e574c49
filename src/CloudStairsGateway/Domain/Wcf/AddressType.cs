/*
 * Names which process hosts an endpoint. The name becomes the last path segment of its pipe
 * address.
 */
namespace CloudStairsGateway.Domain.Wcf
{
    public enum AddressType
    {
        HostedInMaster,
        HostedInWorker
    }
}
