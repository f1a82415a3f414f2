/*
 * Waits for a given process to exit and then relaunches a command. Meanwhile a background thread
 * watches for another named process and, each time that process ends, runs a scheduled task
 * through SCHTASKS. Both restarts happen only while the monitor file exists, so deleting that file
 * disables them. The main thread parses the arguments, starts the watcher and polls the parent
 * every 200 ms. Once the parent exits it stops the watcher and does its own restart. Any exception
 * is logged, and the program then exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace WDDiscoveryMonitor
{
    internal class Program
    {

        private const string AppName = "DALMEVIA Device Agent";

        private static void Main(string[] args)
        {
            try
            {

                Console.CancelKeyPress += Console_CancelKeyPress;
                var argumentsParser = new ArgumentsParser();
                var parsedArgs = argumentsParser.Parse(args);
                Thread deviceAgentMonitorThread = new Thread(() => deviceAgentMonitorProc(parsedArgs.MonitorFilePath, parsedArgs.WDDeviceAgentTaskName));
                // As a background thread, the watcher does not keep the process alive after Main
                // returns.
                deviceAgentMonitorThread.IsBackground = true;
                deviceAgentMonitorThread.Start();
                Log($"Running with params: {parsedArgs.Pid}, {parsedArgs.MonitorFilePath}, {parsedArgs.StartCommand}, {string.Join(" ", parsedArgs.StartCommandArgs)}");
                var parentProcess = Process.GetProcessById(parsedArgs.Pid);
                if (parentProcess != null)
                {
                    while (!parentProcess.HasExited)
                    {
                        Thread.Sleep(200);
                    }
                    // Stops the watcher so it cannot launch the task alongside the relaunch below.
                    deviceAgentMonitorThread.Abort();
                }

                if (File.Exists(parsedArgs.MonitorFilePath))
                {
                    // Each argument is wrapped in double quotes, with inner quotes
                    // backslash-escaped and null treated as empty. For example, the arguments a b
                    // and null become "a b" "".
                    var startArgs = string.Join(" ", parsedArgs.StartCommandArgs.Select(a => $"\"{(a ?? string.Empty).Replace("\"", "\\\"")}\""));
                    var startInfo = new ProcessStartInfo(parsedArgs.StartCommand, startArgs);
                    startInfo.WorkingDirectory = parsedArgs.WorkingDir;
                    Log($"Starting {startInfo.FileName} in {startInfo.WorkingDirectory} with args {startInfo.Arguments}");
                    Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
            Log("exiting");
        }

        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Leaving Cancel false lets Ctrl+C end the process as normal.
            e.Cancel = false;
        }

        private static void Log(string message)
        {
            Console.WriteLine(message);
        }

        static void deviceAgentMonitorProc(string MonitorFilePath, string WDDeviceAgentTaskName)
        {
            while (true)
            {
                // Each pass scans every process on the local machine, which "." names.
                Process[] processlist = Process.GetProcesses(".");
                foreach (Process theprocess in processlist)
                {
        
                    try
                    {
                        // Both sides are lowered, so the name match ignores case.
                        if (theprocess.ProcessName.ToLower() == AppName.ToLower())
                        {
                            // Quotes are stripped from the task name so it stays a single quoted
                            // /TN value; a null name yields an empty one.
                            string startArgs = " /Run /TN \"" + (WDDeviceAgentTaskName ?? string.Empty).Replace("\"", string.Empty) + "\"";

                            Process deviceAgentProcess = Process.GetProcessById(theprocess.Id);
                            if (deviceAgentProcess != null)
                            {
                                // Blocks this thread until the matched process ends, so the task
                                // runs only after it has exited.
                                while (!deviceAgentProcess.HasExited)
                                {
                                    Thread.Sleep(200);
                                }
                            }

                            if (File.Exists(MonitorFilePath))
                            {
                                var p = new Process();

                                p.StartInfo.UseShellExecute = false;
                                p.StartInfo.FileName = "SCHTASKS.exe";
                                p.StartInfo.RedirectStandardError = true;
                                p.StartInfo.RedirectStandardOutput = true;
                                p.StartInfo.CreateNoWindow = true;
                                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                p.StartInfo.Arguments = startArgs;

                                // The started SCHTASKS process is not waited on, and scanning
                                // continues with the next process.
                                p.Start();

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(ex.ToString());
                    }
                }

                // This is logged after every full scan, whether or not a match was found. The 200
                // ms pause sets the polling rate.
                Log("Device Agent not found. Sleep 200 MS");
                Thread.Sleep(200);
            }
        }
    }
}
