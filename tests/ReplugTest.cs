/*
 * Runs the whole program through stubs/run against a scripted board and checks that polling
 * resumes after the port goes away. Both processes share a fresh temporary registry directory
 * through MONO_REGISTRY_PATH, whose serialcomm values.xml lists serial ports. The test waits for a
 * status request, then for values.xml to disappear, then starts the board script and expects a
 * status request to reach it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace dspvp
{
    // The program as stubs/run starts it, with the stand-in board of stubs/.
    public class ReplugTest
    {
        private static readonly string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        private static readonly string block = string.Join(" ", Enumerable.Range(1, 32));

        private static Process start(string file, string args, string registry)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            return Process.Start(info);
        }

        private static void awaitStatusRequest(Process board)
        {
            var seen = Task.Run(() => {
                string line;
                // This is the line a board prints for a frame with code 0 and a two-byte zero
                // payload, taken here as a status request.
                while ((line = board.StandardOutput.ReadLine()) != null && line != "code 0 length 2 payload 0000") {
                }
                return line != null;
            });
            // The check fails after 60 seconds, or if output ends before the line appears.
            Assert.True(seen.Wait(60000) && seen.Result);
        }

        [Fact]
        public void boardIsPolledAndFoundAgainAfterUnplug()
        {
            string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string values = Path.Combine(registry, "LocalMachine", "hardware", "devicemap", "serialcomm", "values.xml");
            var run = start("setsid", "bash stubs/run " + block + " 8", registry);
            try {
                awaitStatusRequest(run);
                // Checks up to 200 times at 100 ms, about 20 seconds.
                for (int k = 0; k < 200 && File.Exists(values); k++) {
                    Thread.Sleep(100);
                }
                Assert.False(File.Exists(values));
                var board = start("python3", "stubs/dspdevice.py " + block, registry);
                try {
                    awaitStatusRequest(board);
                } finally {
                    board.Kill();
                }
            } finally {
                // A negative id sends TERM to the whole process group that setsid created, not
                // just to bash.
                Process.Start("kill", "-TERM -- -" + run.Id).WaitForExit();
                Directory.Delete(registry, true);
            }
        }
    }
}
