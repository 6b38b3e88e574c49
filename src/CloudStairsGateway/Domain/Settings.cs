/*
 * Holds the instance identifier Guid. It is either parsed from the single command-line argument
 * through AddressService or given directly, and parsing throws if the text is not a Guid.
 */
using System;
using CloudStairsGateway.Domain.Wcf;

namespace CloudStairsGateway.Domain
{
    public class Settings
    {
        public Guid Identifier { get; }

        public Settings(CommandLineArguments args, AddressService addressService)
        {
            Identifier = addressService.InstanceStringAsId(args.IdentifierAsString);
        }

        public Settings(Guid identifier)
        {
            Identifier = identifier;
        }
    }
}
