/*
 * End-to-end tests of proxy mode, where tap restapi runs as a separate process that keeps a list
 * of session hosts and forwards requests to them. Proxy starts that process on a free loopback
 * port with its own temporary session directory, and waits for the listening message before any
 * request is sent. SessionHost runs a session server inside the test process, so a test can
 * register it with the proxy and then check its state directly. Requests pick a session through
 * the id header, web sockets through the id query.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using OpenTap;
using Xunit;

namespace RestApi.Tests
{
    /// <summary> A proxy started as `tap restapi` is, on 127.0.0.1. </summary>
    public sealed class Proxy : IDisposable
    {
        /// <summary>
        /// Picked before the process starts and passed as --port; the same value builds the client
        /// address and the web socket URLs.
        /// </summary>
        public readonly int Port = TapProcess.FreePort();
        public readonly TapProcess Process;
        public readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// A fresh, empty folder per proxy, passed as --session-directory and removed in Dispose.
        /// </summary>
        public readonly string SessionDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "proxytest-" + Guid.NewGuid())).FullName;

        public Proxy(params string[] args) : this(TapProcess.Folder, args) { }

        public Proxy(string folder, string[] args)
        {
            Process = new TapProcess(folder, new[] { "restapi", "--address", "http://127.0.0.1", "--port", Port.ToString(), "--session-directory", SessionDirectory }.Concat(args).ToArray());
            // The process output becomes the failure message, so a startup error shows in the test
            // result.
            Assert.True(Process.WaitFor("listening on the following addresses"), Process.Output);
            Client.BaseAddress = new Uri($"http://127.0.0.1:{Port}");
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, string id = null, string watchdog = null)
        {
            // A body is always sent, empty when none is given; a body starting with { goes as
            // JSON, anything else, such as a password, as plain text.
            var request = new HttpRequestMessage(method, path) { Content = new StringContent(body ?? "", Encoding.UTF8, body == null || body.StartsWith("{") ? "application/json" : "text/plain") };
            if (id != null) request.Headers.Add("id", id);
            if (watchdog != null) request.Headers.Add("watchdog", watchdog);
            return Client.SendAsync(request).Result;
        }

        /// <summary>
        /// Without an id header, GET /session answers with the JSON array of registered session
        /// ids.
        /// </summary>
        public string[] Sessions() => JArray.Parse(Client.GetStringAsync("/session").Result).Select(t => (string)t).ToArray();

        /// <summary> Registers the session host as `restapi --session --register` does, and gives its id. </summary>
        public string Register(SessionHost host)
        {
            var before = Sessions();
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, $"/session/register/{host.Port}").StatusCode);
            // Single fails the test unless exactly one new id appeared between the two listings.
            return Sessions().Except(before).Single();
        }

        public void Dispose()
        {
            // The process tree is killed before its session directory is deleted.
            Process.Dispose();
            Directory.Delete(SessionDirectory, true);
        }
    }

    public class ProxyTests
    {
        /// <summary>
        /// ApplicationStopping is cancelled once the host has been asked to shut down, which is how
        /// a stop request from the proxy shows up in the test process.
        /// </summary>
        static bool Stopping(SessionHost host) =>
            ((IApplicationLifetime)host.Host.Services.GetService(typeof(IApplicationLifetime))).ApplicationStopping.IsCancellationRequested;

        [Fact]
        public void ProxyStartsAndListsNoSessions()
        {
            var port = TapProcess.FreePort();
            using var proxy = new TapProcess("restapi", "--address", "http://127.0.0.1", "--port", port.ToString());
            Assert.True(proxy.WaitFor($"TapManager listening on the following addresses: http://127.0.0.1:{port}"), proxy.Output);
            using var client = new HttpClient();
            Assert.Equal("[]", client.GetStringAsync($"http://127.0.0.1:{port}/session").Result);
        }

        [Fact]
        public void CommandLineErrorsAndTheLicenceEndTheProgram()
        {
            using (var ports = new TapProcess("restapi", "--session-ports", "9000"))
            {
                // A single port is not a range, so the option is rejected and the program exits
                // with a nonzero code.
                Assert.NotEqual(0, ports.WaitForExit());
                Assert.Contains("Can't parse port-range.", ports.Output);
            }

            var logs = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid());
            using (var directory = new TapProcess("restapi", "--session-directory", "/no/such/dir", "--log", logs))
            {
                // Exit code -15 is compared through sbyte because some systems report only its low
                // byte, 241, and casting 241 to sbyte gives back -15.
                Assert.Equal(-15, (sbyte)directory.WaitForExit());
                Assert.Contains("Directory does not exist: /no/such/dir", directory.Output);
            }
            // The log option takes effect even though the directory check fails, so exactly one
            // log file exists in the new folder.
            Assert.Contains("Path to log file", File.ReadAllText(Assert.Single(Directory.GetFiles(logs))));
            Directory.Delete(logs, true);

            // Session mode stops at the licence check with exit code 1.
            using var session = new TapProcess("restapi", "--session", "--address", "http://127.0.0.1", "--port", TapProcess.FreePort().ToString());
            Assert.Equal(1, session.WaitForExit());
            Assert.Contains("No valid license", session.Output);
        }

        [Fact]
        public void SessionRegistersButNotOnTheProxyPort()
        {
            using var proxy = new Proxy();
            using var host = new SessionHost();
            var id = proxy.Register(host);
            Assert.True(Guid.TryParse(id, out _));
            Assert.Equal(HttpStatusCode.BadRequest, proxy.Send(HttpMethod.Post, $"/session/register/{proxy.Port}").StatusCode);
        }

        [Fact]
        public void RequestsAndWebSocketsAreForwardedBySessionId()
        {
            using var proxy = new Proxy();
            using var host = new SessionHost();
            var id = proxy.Register(host);

            var session = JObject.Parse(proxy.Send(HttpMethod.Get, "/session", id: id).Content.ReadAsStringAsync().Result);
            session["Properties"]["Name"]["Value"] = "ViaProxy";
            // The post goes through the proxy, yet its effect is read from the in-process host's
            // plan, which shows the request reached that session.
            Assert.Equal(HttpStatusCode.OK, proxy.Send(HttpMethod.Post, "/session", session.ToString(), id).StatusCode);
            Assert.Equal("ViaProxy", host.Session.TestPlan.Name);
            // An id with no registered session gives 404 instead of being forwarded.
            Assert.Equal(HttpStatusCode.NotFound, proxy.Send(HttpMethod.Get, "/session", id: Guid.NewGuid().ToString()).StatusCode);

            using var events = new ClientWebSocket();
            events.ConnectAsync(new Uri($"ws://127.0.0.1:{proxy.Port}/events?id={id}"), CancellationToken.None).Wait();
            // Gives the forwarded socket time to be connected on the host before the plan change
            // is raised.
            Thread.Sleep(200);
            var xml = new MemoryStream();
            new TestPlan().Save(xml);
            // Loading an empty plan's XML raises the TestPlanChanged event, which must arrive
            // through the proxy.
            host.Session.TryLoadPlan(Encoding.UTF8.GetString(xml.ToArray()));
            Assert.NotNull(SessionHost.ReceiveUntil(events, "TestPlanChanged"));

            // Neither a missing id nor an unknown one gets a forwarded events socket; the
            // connection attempt fails.
            foreach (var query in new[] { "", $"?id={Guid.NewGuid()}" })
            {
                using var refused = new ClientWebSocket();
                Assert.ThrowsAny<Exception>(() => refused.ConnectAsync(new Uri($"ws://127.0.0.1:{proxy.Port}/events{query}"), CancellationToken.None).Wait());
            }
        }

        [Fact]
        public void ProxyEventsTellOfSessionsAddedAndStopped()
        {
            using var proxy = new Proxy();
            using var host = new SessionHost();
            using var proxyEvents = new ClientWebSocket();
            proxyEvents.ConnectAsync(new Uri($"ws://127.0.0.1:{proxy.Port}/proxyevents"), CancellationToken.None).Wait();
            // Lets the proxyevents subscription settle before the registration whose Added event
            // it must catch.
            Thread.Sleep(200);
            var id = proxy.Register(host);
            var added = JObject.Parse(SessionHost.ReceiveUntil(proxyEvents, "Added"));
            Assert.Equal(id, (string)added["Session"]["Id"]);
            Assert.Equal($"127.0.0.1:{host.Port}", (string)added["Session"]["Url"]);

            Assert.Equal(HttpStatusCode.BadRequest, proxy.Send(HttpMethod.Delete, "/session/not-a-guid").StatusCode);
            // Both a malformed id and a well-formed unknown one give 400.
            Assert.Equal(HttpStatusCode.BadRequest, proxy.Send(HttpMethod.Delete, $"/session/{Guid.NewGuid()}").StatusCode);
            Assert.Equal(HttpStatusCode.OK, proxy.Send(HttpMethod.Delete, $"/session/{id}").StatusCode);
            Assert.Contains(id, SessionHost.ReceiveUntil(proxyEvents, "Removed"));
            Assert.Empty(proxy.Sessions());
            Assert.True(Stopping(host));
        }

        [Fact]
        public void WatchdogStopsAQuietSessionUnlessOff()
        {
            using var proxy = new Proxy();
            using var host = new SessionHost();
            var id = proxy.Register(host);
            // A watchdog of 0 turns it off, so the session outlives a 600 ms silence.
            proxy.Send(HttpMethod.Get, "/session", id: id, watchdog: "0");
            Thread.Sleep(600);
            Assert.Single(proxy.Sessions());
            // With 300 the session is dropped and its host told to stop within the 1500 ms wait,
            // since no further request reaches it.
            proxy.Send(HttpMethod.Get, "/session", id: id, watchdog: "300");
            Thread.Sleep(1500);
            Assert.Empty(proxy.Sessions());
            Assert.True(Stopping(host));
        }

        [Fact]
        public void StartedSessionsStopAtTheLicenceAndLeaveNoRecord()
        {
            using var proxy = new Proxy();
            foreach (var path in new[] { "/session", "/session/clone" })
            {
                // Both paths make the proxy start a session process, which ends at the licence
                // check, so the proxy answers 500 carrying that message.
                var response = proxy.Send(HttpMethod.Post, path);
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("No valid license", response.Content.ReadAsStringAsync().Result);
            }
            Assert.Equal(HttpStatusCode.BadRequest, proxy.Send(HttpMethod.Post, "/session/unknown-image").StatusCode);
            Assert.Empty(proxy.Sessions());
            // No failed start leaves a session entry or a folder in the session directory.
            Assert.Empty(Directory.GetDirectories(proxy.SessionDirectory));
            Assert.Contains("No valid license", proxy.Process.Output);
        }

        [Fact]
        public void DefaultImageWithoutThePlugInsPackageIsRefused()
        {
            var copy = TapProcess.CopyInstallation(withPlugInPackage: false);
            try
            {
                var port = TapProcess.FreePort();
                // The using declaration ends with the try block, so the process is killed before
                // finally deletes the copied folder it runs from.
                using var proxy = new TapProcess(copy, new[] { "restapi", "--address", "http://127.0.0.1", "--port", port.ToString() });
                Assert.True(proxy.WaitFor("listening"), proxy.Output);
                using var client = new HttpClient();
                // Without the plug-in package, starting a session on the default image is refused
                // with 400.
                Assert.Equal(HttpStatusCode.BadRequest, client.PostAsync($"http://127.0.0.1:{port}/session", new StringContent("")).Result.StatusCode);
            }
            finally
            {
                Directory.Delete(copy, true);
            }
        }

        [Fact]
        public void ShutdownNeedsThePasswordAndStopsSessions()
        {
            // With no password configured, shutdown is refused whatever the body.
            using (var open = new Proxy())
                Assert.Equal(HttpStatusCode.BadRequest, open.Send(HttpMethod.Delete, "/proxy", "anything").StatusCode);

            using var proxy = new Proxy("--password", "secret");
            using var host = new SessionHost();
            proxy.Register(host);
            Assert.Equal(HttpStatusCode.BadRequest, proxy.Send(HttpMethod.Delete, "/proxy", "wrong").StatusCode);
            Assert.Equal(HttpStatusCode.OK, proxy.Send(HttpMethod.Delete, "/proxy", "secret").StatusCode);
            // A correct shutdown ends the process with exit code 0 and stops the registered host.
            Assert.Equal(0, proxy.Process.WaitForExit());
            Assert.True(Stopping(host));
        }

        [Fact]
        public void SettingsWorkInProxyMode()
        {
            using var proxy = new Proxy();
            var settings = proxy.Client.GetStringAsync("/settings").Result;
            Assert.Equal(HttpStatusCode.OK, proxy.Send(HttpMethod.Post, "/settings", settings).StatusCode);

            // A GUID in N format gives 32 hex digits without hyphens, a profile name unique to
            // this run.
            var profile = "Proxy" + Guid.NewGuid().ToString("N");
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                archive.CreateEntry("Empty.txt");
            // The file name minus .TapSettings becomes the profile name read back below; the zip
            // holds only an empty text file.
            var form = new MultipartFormDataContent { { new ByteArrayContent(zip.ToArray()), "tapSettingsFile", profile + ".TapSettings" } };
            try
            {
                Assert.Equal(HttpStatusCode.OK, proxy.Client.PostAsync("/settings/upload", form).Result.StatusCode);
                Assert.Equal(profile, (string)JObject.Parse(proxy.Client.GetStringAsync("/settings").Result)["Bench"]["Profile"]);
            }
            finally
            {
                // This proxy runs from the shared installation, so the uploaded profile folder
                // lands under its Settings/Bench and must be removed here.
                Directory.Delete(Path.Combine(TapProcess.Folder, "Settings", "Bench", profile), true);
            }
        }

        [Fact]
        public void CleanEmptiesTheSessionFolders()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "clean-" + Guid.NewGuid())).FullName;
            Directory.CreateDirectory(Path.Combine(directory, "RestApiSession-old"));
            Directory.CreateDirectory(Path.Combine(directory, "other"));
            var port = TapProcess.FreePort();
            // The using block ends once the proxy listens, so cleaning has already run before the
            // folders are checked.
            using (var proxy = new TapProcess("restapi", "--address", "http://127.0.0.1", "--port", port.ToString(), "--session-directory", directory, "--clean"))
                Assert.True(proxy.WaitFor("listening"), proxy.Output);
            // Only the folder named like a session folder is removed; the unrelated one stays.
            Assert.Equal(new[] { "other" }, Directory.GetDirectories(directory).Select(Path.GetFileName));
            Directory.Delete(directory, true);
        }
    }
}
