/*
 * Starts external server programs for integration tests and cleans up after them. The constructor
 * makes a temporary folder for each instance, Write places files in it, and Start launches the
 * program with that folder as its working directory, then polls the TCP port until a connection
 * succeeds. Both standard streams arrive through asynchronous read callbacks into one shared
 * buffer, so every access to it takes a lock. Dispose kills the process if it is still running and
 * deletes the folder; it checks process for null, so it also works when Start was never called.
 * Run is a separate helper that waits for a program to finish and throws on a non-zero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EvbeDex.Tests
{
    /// <summary>
    /// A server program from Debian's packages, started on 127.0.0.1 with its files in a
    /// temporary folder and stopped by its process id when the tests end.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        private Process process;
        /// <summary>
        /// Filled by the two data-received handlers, which run on thread-pool threads; every read
        /// and append locks on the builder itself.
        /// </summary>
        private readonly System.Text.StringBuilder output = new System.Text.StringBuilder();
        public readonly string Folder;

        /// <summary>What the program has printed so far</summary>
        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public ServerProcess()
        {
            // The GUID in "n" format is 32 hex digits with no hyphens, so test instances running
            // in parallel never share a folder.
            Folder = Path.Combine(Path.GetTempPath(), "evbedex-" + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(Folder);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port; the listener is stopped at
            // once so the caller can pass that number to the server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            // Creates any subfolder named in name, so a name such as a/b.txt works;
            // File.WriteAllText writes UTF-8 without a byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public static string Run(string program, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Both streams are read to the end before WaitForExit; the combined text is
                // returned on success or put into the exception message on failure.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException(program + " " + arguments + " failed: " + output);
                return output;
            }
        }

        /// <summary>
        /// Starts the program and waits until it accepts connections on the TCP port.
        /// </summary>
        public void Start(string program, string arguments, int port)
        {
            if (!File.Exists(program))
                throw new InvalidOperationException(program + " is missing: install the packages the README lists");
            process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder });
            // e.Data is null when the stream ends, and AppendLine(null) then adds only a line
            // break.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Up to 100 attempts with a 100 ms sleep after each refused connection, about ten
            // seconds in all, before giving up.
            for (int i = 0; i < 100; i++)
            {
                // Checked first on every attempt, so a program that dies at startup fails at once
                // with its exit code instead of running out the loop.
                if (process.HasExited)
                    throw new InvalidOperationException(program + " exited with " + process.ExitCode);
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        // A single successful connection counts as ready; the using block closes
                        // the client on return.
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException(program + " did not listen on " + port);
        }

        public void Dispose()
        {
            try
            {
                if (process != null && !process.HasExited)
                {
                    // Kill throws InvalidOperationException if the process ends between the
                    // HasExited check and this call; the catch below absorbs that.
                    process.Kill();
                    // Waits up to five seconds so the folder is not deleted while the program may
                    // still hold files in it.
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException) { }
            // Failures to delete are ignored, so a locked or read-only leftover does not fail the
            // test run.
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
