/*
 * Turns the positional command-line arguments into a DiscoveryData. The first five fill fixed
 * fields, and any further ones become the start command's arguments. int.Parse throws on a
 * non-numeric first argument.
 */
using System;

namespace WDDiscoveryMonitor
{
    internal class ArgumentsParser
    {
        public DiscoveryData Parse(string[] args)
        {
            if (args.Length < 5)
            {
                throw new ArgumentException("Invalid arguments count. There must be 5 arguments provided");
            }

            var result = new DiscoveryData
            {
                Pid = int.Parse(args[0]),
                MonitorFilePath = args[1],
                WorkingDir = args[2],
                StartCommand = args[3],
                WDDeviceAgentTaskName = args[4]

            };
            // With exactly five arguments this array is empty. Otherwise the sixth and later
            // arguments are copied in order.
            var StartCommandArgs = new string[args.Length - 5];

            Array.Copy(args, 5, StartCommandArgs, 0, StartCommandArgs.Length);
            result.StartCommandArgs = StartCommandArgs;

            return result;
        }
    }
}
