/*
 * Starts a session as a child dotnet process running tap.dll in session mode. It then polls the
 * session's HTTP endpoint until the session answers, the process exits, the caller cancels or 60
 * seconds pass. Standard output and error lines are gathered into one list, so an early exit can
 * report what the process printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using OpenTap;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    /// <summary>
    /// Starts a session as a `tap restapi --session` process of an installation.
    /// </summary>
    [Display("Process")]
    public class ProcessSessionCreator : ISessionCreator
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Starts the session's process in its folder and waits until it answers. Throws
        /// InvalidOperationException, with what the process wrote, when it ends first.
        /// </summary>
        public void Start(Session session, string installation, string folder, CancellationToken cancellationToken)
        {
            var arguments = new List<string>
            {
                Path.Combine(installation, "tap.dll"), "restapi", "--session",
                "--address", "http://" + session.Address, "--port", session.Port,
                "--image-id", session.Image.Id
            };
            // When the server logs to a file, the session is told to log into the same folder.
            var log = RestApiServer.Instance.LogPath;
            if (log != null)
            {
                arguments.Add("--log");
                arguments.Add(Path.GetDirectoryName(log));
            }

            var info = new ProcessStartInfo(DotNetHost())
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each entry as its own argument, so paths with spaces arrive
            // intact.
            arguments.ForEach(info.ArgumentList.Add);

            var output = new List<string>();
            var process = new Process { StartInfo = info };
            // Both streams are read on other threads, so additions to the shared list are locked.
            DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var watch = Stopwatch.StartNew();
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
            {
                while (true)
                {
                    // Exit is checked for 100 ms before each probe. The untimed WaitForExit that
                    // follows waits until the redirected output has been fully read, so the
                    // message holds every line.
                    if (process.WaitForExit(100))
                    {
                        process.WaitForExit();
                        lock (output)
                            throw new InvalidOperationException($"The session process ended with exit code {process.ExitCode} before it answered: {string.Join(Environment.NewLine, output)}");
                    }
                    if (cancellationToken.IsCancellationRequested || watch.Elapsed > StartTimeout)
                    {
                        // Kill(true) ends the whole process tree, not just the host process.
                        process.Kill(true);
                        throw new InvalidOperationException("The session process did not answer in time.");
                    }
                    try
                    {
                        // Any HTTP response, error codes included, counts as answering. Only a
                        // refused connection or the 2-second client timeout throws, and then the
                        // loop tries again.
                        client.GetAsync($"http://{session.Url}/session").Wait();
                        return;
                    }
                    catch (AggregateException)
                    {
                        // Not listening yet.
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the current host when this process itself runs under dotnet. Otherwise it uses
        /// DOTNET_HOST_PATH, and failing that, dotnet from PATH.
        /// </summary>
        private static string DotNetHost()
        {
            var current = Environment.ProcessPath;
            return current != null && Path.GetFileNameWithoutExtension(current) == "dotnet"
                ? current
                : Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
        }
    }
}
