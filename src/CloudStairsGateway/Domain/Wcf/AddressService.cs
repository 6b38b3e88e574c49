/*
 * Builds the named-pipe addresses both processes use from the instance Guid and the side that
 * hosts the endpoint.
 */
using System;
using System.ServiceModel;

namespace CloudStairsGateway.Domain.Wcf
{
    public class AddressService
    {
        public string InstanceIdAsString(Guid instanceId)
        {
            // Format N gives 32 lowercase hex digits with no hyphens or braces.
            return instanceId.ToString("N");
        }

        public Guid InstanceStringAsId(string instanceIdAsString)
        {
            // Accepts the N form and the other standard Guid formats. Anything else throws
            // FormatException.
            return new Guid(instanceIdAsString);
        }

        public string BuildAddress(Guid instanceId, AddressType addressType)
        {
            return "net.pipe://localhost/CloudStairsGateway/" + InstanceIdAsString(instanceId) + "/" + addressType;
        }

        public EndpointAddress BuildEndpointAddress(Guid instanceId, AddressType addressType)
        {
            return new EndpointAddress(BuildAddress(instanceId, addressType));
        }

        public Uri BuildUriAddress(Guid instanceId, AddressType addressType)
        {
            return new Uri(BuildAddress(instanceId, addressType));
        }
    }
}
