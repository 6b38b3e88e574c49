/*
 * Requires exactly one command-line argument and keeps it as the raw identifier text. Zero or
 * several arguments throw ArgumentException.
 */
using System;
using System.Linq;

namespace CloudStairsGateway.Domain
{
    public class CommandLineArguments
    {
        public string IdentifierAsString { get; }

        public CommandLineArguments(string[] args)
        {
            if (args.Count() != 1)
                throw new ArgumentException($"Only 1 argument expected, got: {args.Count()}");

            IdentifierAsString = args[0];
        }
    }
}
