/*
 * Runs DeviceAgentMonitor.exe under mono as a child process against a temporary directory holding
 * a monitor file, then checks its output and side effects. Arguments are, in order: parent process
 * id, monitor file, working directory, start command, task name and the command's own arguments.
 * The tests show that the monitor waits for the parent to exit and then starts the command only if
 * the monitor file still exists. When a "DALMEVIA Device Agent" process exits while the parent
 * lives, it runs the task once through schtasks. Bad arguments are logged and end the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace Tests
{
    public class DeviceAgentMonitorTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh random directory, because xUnit builds a new instance per test,
        /// and Dispose deletes it recursively.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string monitorFile;
        private readonly string schtasksLog;

        public DeviceAgentMonitorTests()
        {
            Directory.CreateDirectory(dir);
            monitorFile = Path.Combine(dir, "monitor");
            schtasksLog = Path.Combine(dir, "schtasks.log");
            // The monitor file's existence is what allows a relaunch; one test deletes it to block
            // that.
            File.WriteAllText(monitorFile, "");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RelaunchesStartCommandInWorkingDirWithItsOwnArgumentsAfterParentExits()
        {
            Process parent = Process.Start("sleep", "2");
            // With sh -c, "first" becomes $0 and the remaining arguments become $@, so the file
            // records whether each argument arrived separately and unsplit.
            string output = RunMonitor(parent.Id.ToString(), monitorFile, dir, "/bin/sh", "mytask",
                "-c", "pwd > relaunched; printf '[%s]' \"$0\" \"$@\" >> relaunched", "first", "a \"b\"");

            Assert.True(parent.HasExited, "started before the parent exited");
            Assert.Contains("Starting /bin/sh in " + dir, output);
            // The first line comes from pwd and proves the working directory; "a \"b\"" must keep
            // its inner quotes as one argument.
            Assert.Equal(dir + "\n[first][a \"b\"]", File.ReadAllText(Path.Combine(dir, "relaunched")));
        }

        [Fact]
        public void StartsNothingWhenMonitorFileIsGone()
        {
            File.Delete(monitorFile);
            Process parent = Process.Start("sleep", "1");
            string output = RunMonitor(parent.Id.ToString(), monitorFile, dir, "/bin/sh", "mytask", "-c", "touch relaunched");

            Assert.DoesNotContain("Starting", output);
            Assert.EndsWith("exiting", output.Trim());
            Assert.False(File.Exists(Path.Combine(dir, "relaunched")));
        }

        [Fact]
        public void RunsTheTaskOnceWhenDeviceAgentExitsWhileParentLives()
        {
            // Copying /bin/sleep under the agent's name makes the running process match that name.
            string agent = Path.Combine(dir, "DALMEVIA Device Agent");
            File.Copy("/bin/sleep", agent);
            Process agentProcess = Process.Start(agent, "2");
            // The parent sleeps 4 seconds and the agent only 2, so the agent exits while the
            // parent is still alive.
            Process parent = Process.Start("sleep", "4");
            RunMonitor(parent.Id.ToString(), monitorFile, dir, "/bin/true", "my task");

            Assert.True(agentProcess.HasExited);
            // Exactly one logged line shows the task was run once, by its full name with the
            // space.
            Assert.Equal(new[] { "/Run /TN my task" }, File.ReadAllLines(schtasksLog));
        }

        [Fact]
        public void MistakesAreLoggedAndEndTheProgram()
        {
            Assert.Contains("Invalid arguments count", RunMonitor("1", monitorFile, dir, "/bin/true"));

            // Waiting for "true" to finish leaves an id that names no live process.
            Process gone = Process.Start("true");
            gone.WaitForExit();
            string output = RunMonitor(gone.Id.ToString(), monitorFile, dir, "/bin/true", "mytask");
            Assert.Contains("ArgumentException", output);
            Assert.DoesNotContain("Starting", output);
        }

        private string RunMonitor(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceAgentMonitor.exe");
            // Each argument is wrapped in quotes with inner quotes backslash-escaped, so values
            // such as "my task" reach the monitor as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The stubs directory goes first on PATH, so commands the monitor runs are looked up
            // there before the system ones; SCHTASKS_LOG names the file the test later reads.
            info.EnvironmentVariables["PATH"] = StubsDir() + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["SCHTASKS_LOG"] = schtasksLog;
            using (Process monitor = Process.Start(info))
            {
                // After 20 seconds a hung monitor is killed, and the assertion below then fails
                // with whatever it printed.
                bool exited = monitor.WaitForExit(20000);
                if (!exited)
                {
                    monitor.Kill();
                }

                string output = monitor.StandardOutput.ReadToEnd();
                Assert.True(exited, "still running: " + output);
                return output;
            }
        }

        private static string StubsDir([CallerFilePath] string path = "")
        {
            // CallerFilePath fills in this source file's path at compile time, so stubs is found
            // beside the tests folder.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "..", "stubs"));
        }
    }
}
