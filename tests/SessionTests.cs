/*
 * Tests the session REST API against an in-process SessionHost. Each test sends JSON the way a
 * client would and checks the outcome both in responses and on the live objects behind them: the
 * session's test plan, the shared settings singletons and the files they save. Most tests read a
 * resource, edit the returned JSON tree and post it back. Tests that alter shared settings values
 * or the Bench profile restore them at their end.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using OpenTap;
using Xunit;

namespace RestApi.Tests
{
    public class SessionTests
    {
        static JObject Json(string text) => JObject.Parse(text);

        [Fact]
        public void SessionIsRenamedAndABadNameIsRefused()
        {
            using var host = new SessionHost();
            var session = Json(host.Get("/session"));
            Assert.Equal("Untitled", (string)session["Properties"]["Name"]["Value"]);
            // A fresh session's plan is named Untitled, and its last verdict is reported as 0.
            Assert.Equal("0", (string)session["Properties"]["LastVerdict"]["Value"]);

            session["Properties"]["Name"]["Value"] = "Renamed";
            Assert.Equal(HttpStatusCode.OK, host.Send(HttpMethod.Post, "/session", session.ToString()).StatusCode);
            Assert.Equal("Renamed", (string)Json(host.Get("/session"))["Properties"]["Name"]["Value"]);

            // A slash makes the name unusable as a file name; the answer carries the error on the
            // Name property, and the plan keeps its earlier name.
            session["Properties"]["Name"]["Value"] = "bad/name";
            var answer = Json(host.Send(HttpMethod.Post, "/session", session.ToString()).Content.ReadAsStringAsync().Result);
            Assert.Contains("valid filename", (string)answer["Properties"]["Name"]["Errors"][0]);
            Assert.Equal("Renamed", host.Session.TestPlan.Name);
        }

        [Fact]
        public void DeleteClosesSocketsAndStopsTheHost()
        {
            using var host = new SessionHost();
            using var events = host.Connect("/events");
            Assert.Equal(HttpStatusCode.OK, host.Send(HttpMethod.Delete, "/session").StatusCode);
            // Receive returns null on a close frame or after its 10 s timeout.
            Assert.Null(SessionHost.Receive(events));
            Assert.True(((IApplicationLifetime)host.Host.Services.GetService(typeof(IApplicationLifetime))).ApplicationStopping.IsCancellationRequested);
        }

        [Fact]
        public void SettingIsChangedSavedAndAnnounced()
        {
            using var host = new SessionHost();
            using var events = host.Connect("/events");
            var settings = Json(host.Get("/settings"));
            var text = settings["Settings"]["Test Settings"]["Properties"]["Text"];
            text["Value"] = "changed";
            // autoReload=false is passed as a query option; the change still reaches
            // TestSettings.Current and is saved to its XML file.
            Assert.Equal(HttpStatusCode.OK, host.Send(HttpMethod.Post, "/settings?autoReload=false", settings.ToString()).StatusCode);

            Assert.NotNull(SessionHost.ReceiveUntil(events, "SettingsChanged"));
            Assert.Equal("changed", TestSettings.Current.Text);
            Assert.Equal("changed", (string)Json(host.Get("/settings"))["Settings"]["Test Settings"]["Properties"]["Text"]["Value"]);
            // The settings file is named after the full type name of the settings class.
            var file = Path.Combine(ComponentSettings.GetSettingsDirectory("Settings"), typeof(TestSettings).FullName + ".xml");
            Assert.Contains("changed", File.ReadAllText(file));
        }

        [Fact]
        public void SettingValuesFollowUnitsAndEnabledIf()
        {
            using var host = new SessionHost();
            var settings = Json(host.Get("/settings"));
            var properties = settings["Settings"]["Test Settings"]["Properties"];
            // Frequency is shown with its unit, and posting 2.5 kHz stores 2500 in the property,
            // so values are parsed together with their unit prefix.
            Assert.Equal("1 MHz", (string)properties["Frequency"]["Value"]);
            // OnlyForTwo is left out while Count is 1, and appears in the answer with the value
            // two once Count is 2.
            Assert.Null(properties["OnlyForTwo"]);

            properties["Frequency"]["Value"] = "2.5 kHz";
            properties["Count"]["Value"] = "2";
            var answer = Json(host.Send(HttpMethod.Post, "/settings?autoReload=false", settings.ToString()).Content.ReadAsStringAsync().Result);
            Assert.Equal(2500, TestSettings.Current.Frequency);
            Assert.Equal("two", (string)answer["Settings"]["Test Settings"]["Properties"]["OnlyForTwo"]["Value"]);
            // Puts the shared settings back to the values read at the start.
            TestSettings.Current.Count = 1;
            TestSettings.Current.Frequency = 1e6;
        }

        [Fact]
        public void InstrumentIsAddedByTypeAndRemoved()
        {
            using var host = new SessionHost();
            var settings = Json(host.Get("/settings"));
            Assert.Contains(settings["Bench"]["Instruments"]["AvailableTypes"], t => (string)t["TypeName"] == typeof(TestInstrument).FullName);
            // An instrument entry given only by TypeName is created with its default name, Test
            // Instrument.
            settings["Bench"]["Instruments"]["Value"] = new JObject { ["0"] = new JObject { ["TypeName"] = typeof(TestInstrument).FullName } };
            host.Send(HttpMethod.Post, "/settings", settings.ToString());
            Assert.IsType<TestInstrument>(Assert.Single(InstrumentSettings.Current));
            Assert.Equal("Test Instrument", (string)Json(host.Get("/settings"))["Bench"]["Instruments"]["Value"]["0"]["Properties"]["Name"]["Value"]);

            settings = Json(host.Get("/settings"));
            // A null entry at index 0 removes that instrument.
            settings["Bench"]["Instruments"]["Value"] = new JObject { ["0"] = null };
            host.Send(HttpMethod.Post, "/settings", settings.ToString());
            Assert.Empty(InstrumentSettings.Current);
        }

        [Fact]
        public void ProfileIsAddedChosenAndRemovedThroughSettings()
        {
            using var host = new SessionHost();
            var settings = Json(host.Get("/settings"));
            // Listing a new profile creates it and Profile selects it; the Bench settings
            // directory then ends in that name.
            settings["Bench"]["Profiles"] = new JArray("Default", "Second");
            settings["Bench"]["Profile"] = "Second";
            var bench = Json(host.Send(HttpMethod.Post, "/settings?autoReload=false", settings.ToString()).Content.ReadAsStringAsync().Result)["Bench"];
            Assert.Equal("Second", (string)bench["Profile"]);
            Assert.Equal("Second", Path.GetFileName(ComponentSettings.GetSettingsDirectory("Bench")));
            // Without a chosen profile the one in use stays, whichever it is.
            foreach (var kept in new[] { "Second", "Default" })
            {
                // The first post sets the profile; the second leaves Profile out to see which one
                // stays.
                settings["Bench"]["Profiles"] = new JArray("A", "B", "Default", "Second");
                settings["Bench"]["Profile"] = kept;
                host.Send(HttpMethod.Post, "/settings?autoReload=false", settings.ToString());
                ((JObject)settings["Bench"]).Remove("Profile");
                bench = Json(host.Send(HttpMethod.Post, "/settings?autoReload=false", settings.ToString()).Content.ReadAsStringAsync().Result)["Bench"];
                Assert.Equal(kept, (string)bench["Profile"]);
            }

            // A profile list with only Default removes the others, and the folder of Second is
            // deleted too.
            settings["Bench"]["Profiles"] = new JArray("Default");
            settings["Bench"]["Profile"] = "Default";
            bench = Json(host.Send(HttpMethod.Post, "/settings?autoReload=false", settings.ToString()).Content.ReadAsStringAsync().Result)["Bench"];
            Assert.Equal(new[] { "Default" }, bench["Profiles"].Select(p => (string)p));
            Assert.False(Directory.Exists(Path.Combine(ComponentSettings.GetSettingsDirectory("Bench", false), "Second")));
        }

        static HttpContent SettingsFiles(params string[] names)
        {
            // Each name becomes one zip part under tapSettingsFile, holding an InstrumentSettings
            // file with one TestInstrument named after that file name; the comment field is sent
            // alongside.
            var form = new MultipartFormDataContent { { new StringContent("none"), "comment" } };
            foreach (var name in names)
            {
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry(typeof(InstrumentSettings).FullName + ".xml").Open()))
                    writer.Write($"<Settings><Item type=\"{typeof(TestInstrument).FullName}\"><Name>{name}</Name></Item></Settings>");
                form.Add(new ByteArrayContent(zip.ToArray()), "tapSettingsFile", name);
            }
            return form;
        }

        [Fact]
        public void UploadedProfileIsUsedAndNeedsExactlyOneFile()
        {
            using var host = new SessionHost();
            Assert.Equal(HttpStatusCode.OK, host.Client.PostAsync("/settings/upload", SettingsFiles("Uploaded.TapSettings")).Result.StatusCode);
            var bench = Json(host.Get("/settings"))["Bench"];
            // The profile takes the file name without .TapSettings, and the bench holds the
            // instrument from the uploaded file.
            Assert.Equal("Uploaded", (string)bench["Profile"]);
            Assert.Equal("Uploaded.TapSettings", InstrumentSettings.Current.Single().Name);

            // No file, two files and a name made of dots are each refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, host.Client.PostAsync("/settings/upload", SettingsFiles()).Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, host.Client.PostAsync("/settings/upload", SettingsFiles("A.TapSettings", "B.TapSettings")).Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, host.Client.PostAsync("/settings/upload", SettingsFiles("...TapSettings")).Result.StatusCode);
            // No upload wrote an instruments file into the settings root.
            Assert.False(File.Exists(Path.Combine(ComponentSettings.SettingsDirectoryRoot, typeof(InstrumentSettings).FullName + ".xml")));
            // Switches Bench back to Default for later tests.
            ComponentSettings.SetSettingsProfile("Bench", "Default");
        }

        [Fact]
        public void StepTypesAreListedForThePlanAndForAStep()
        {
            using var host = new SessionHost();
            var parent = new ParentStep();
            host.Session.TestPlan.ChildTestSteps.Add(parent);
            var types = JArray.Parse(host.Get("/steptypes"));
            var delay = types.Single(t => (string)t["TypeName"] == typeof(DelayStep).FullName);
            Assert.True((bool)delay["CanAddSibling"]);

            // For a step id, CanAddChild tells whether the type can go under that step.
            var forStep = JArray.Parse(host.Get($"/steptypes/{parent.Id}"));
            Assert.True((bool)forStep.Single(t => (string)t["TypeName"] == typeof(DelayStep).FullName)["CanAddChild"]);
            // Locking the plan turns CanAddChild off for the same step type.
            host.Session.TestPlan.Locked = true;
            forStep = JArray.Parse(host.Get($"/steptypes/{parent.Id}"));
            Assert.False((bool)forStep.Single(t => (string)t["TypeName"] == typeof(DelayStep).FullName)["CanAddChild"]);
            // A step id not in the plan gives 204 rather than an error.
            Assert.Equal(HttpStatusCode.NoContent, host.Send(HttpMethod.Get, $"/steptypes/{Guid.NewGuid()}").StatusCode);
        }

        [Fact]
        public void OnlyPagesFromThisMachineGetCorsAnswers()
        {
            using var host = new SessionHost();
            // Only the localhost page origin gets an Access-Control-Allow-Origin header.
            foreach (var (origin, allowed) in new[] { ("http://localhost:4200", true), ("http://pages.example", false) })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/session");
                request.Headers.Add("Origin", origin);
                Assert.Equal(allowed, host.Client.SendAsync(request).Result.Headers.Contains("Access-Control-Allow-Origin"));
            }
        }

        [Fact]
        public void WebSocketsCarryLogsAndEventsAndKeepMonitors()
        {
            using var host = new SessionHost();
            using var logs = host.Connect("/logs");
            using var events = host.Connect("/events");
            using var monitor = host.Connect("/monitor");
            // Lets the three sockets be set up before the log line and the plan change are raised.
            System.Threading.Thread.Sleep(200);
            Log.CreateSource("Test").Info("hello from the test");
            Assert.Contains("hello from the test", SessionHost.ReceiveUntil(logs, "hello from the test"));

            var xml = new MemoryStream();
            new TestPlan().Save(xml);
            Assert.True(host.Session.TryLoadPlan(System.Text.Encoding.UTF8.GetString(xml.ToArray())));
            Assert.NotNull(SessionHost.ReceiveUntil(events, "TestPlanChanged"));
            // The monitor socket is still open after the other traffic.
            Assert.Equal(WebSocketState.Open, monitor.State);
        }
    }
}
