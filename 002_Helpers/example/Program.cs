using System;
using System.Collections.Generic;
using Nancy;
using WDDiscoveryService.Helpers;

namespace Example
{
    // Checks one request as WDDiscoveryService does: Example.exe <Nonce header> <Authentication header> <body>
    internal class Program
    {
        private static void Main(string[] args)
        {
            // At least three arguments are needed; with fewer, indexing args throws before
            // anything prints.
            RequestHeaders headers = new RequestHeaders(new Dictionary<string, IEnumerable<string>>
            {
                { "Nonce", new[] { args[0] } },
                { "Authentication", new[] { args[1] } }
            });

            Console.WriteLine("Valid request: " + StringHelper.IsValidRequest(headers, args[2]));
            Console.WriteLine("Body: " + args[2].Obfuscate());
        }
    }
}
