/*
 * Runs the built tap program from the installation folder as a child process, so tests can drive
 * it end to end. The folder is found once, by walking up from the test binaries, and
 * CopyInstallation can clone part of it into a throwaway folder. Each TapProcess starts dotnet on
 * tap.dll with the given arguments and gathers standard output and error into one shared line
 * list. WaitFor and Output read that list while the process runs, and Dispose ends the whole
 * process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RestApi.Tests
{
    /// <summary> Runs the built `tap` of the installation folder. </summary>
    public sealed class TapProcess : IDisposable
    {
        /// <summary>
        /// Set during type initialization, so a missing installation surfaces as a
        /// TypeInitializationException wrapping the error below on first use of the class.
        /// </summary>
        public static readonly string Folder = FindInstallation();
        readonly Process process;
        readonly List<string> lines = new List<string>();

        static string FindInstallation()
        {
            // Checks the base directory, then each parent up to the root, for install/tap.dll; the
            // first match wins, so a nearer installation shadows one higher up.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "install", "tap.dll")))
                    return Path.Combine(dir.FullName, "install");
            throw new InvalidOperationException("No installation folder; build the solution first.");
        }

        /// <summary> A copy of the installation in a new temporary folder: its files, package definitions and package cache. </summary>
        public static string CopyInstallation(bool withPlugInPackage = true)
        {
            var copy = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid())).FullName;
            foreach (var file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(Folder, file);
                var top = relative.Split(Path.DirectorySeparatorChar)[0];
                // A relative path that differs from its own file name lies in a subfolder, and
                // only Packages and PackageCache subfolders are copied: Packages/x/package.xml is
                // kept while Settings/Bench/a.xml is skipped.
                if (relative != Path.GetFileName(relative) && top != "Packages" && top != "PackageCache") continue;
                if (!withPlugInPackage && relative.StartsWith(Path.Combine("Packages", "REST-API"))) continue;
                if (relative == "Images.json") continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, relative)));
                File.Copy(file, Path.Combine(copy, relative));
            }
            return copy;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read back and released
            // for the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public TapProcess(params string[] args) : this(Folder, args) { }

        public TapProcess(string folder, string[] args)
        {
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetTempPath()
            };
            info.ArgumentList.Add(Path.Combine(folder, "tap.dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            process = new Process { StartInfo = info };
            // The handlers run on background threads, so the shared list is locked here and in
            // Output; lines from the two streams are interleaved in arrival order.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        /// <summary> Waits until the output holds the text, or the process ends. </summary>
        public bool WaitFor(string text, int timeoutMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (Output.Contains(text)) return true;
                if (process.HasExited) return Output.Contains(text);
                Thread.Sleep(50);
            }
            return false;
        }

        public int WaitForExit()
        {
            process.WaitForExit(60000);
            // The parameterless wait also lets the asynchronous output handlers finish, so Output
            // is complete before the exit code is read.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) also ends any processes the program started.
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }
}
