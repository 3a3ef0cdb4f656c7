/*
 * Tests the test plan HTTP and WebSocket endpoints end to end through a SessionHost. Each test
 * builds an OpenTAP plan in memory with Plan, saves it to XML and posts it with Load. It then
 * drives the session with further requests, reading sockets opened by Connect, and checks both the
 * responses and host.Session.TestPlan. Step and direct casts of host.Session.TestPlan's child
 * steps only work after Load, because they read the plan the session holds, not the objects the
 * test built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using OpenTap;
using OpenTap.Plugins.BasicSteps;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;
using Xunit;

namespace RestApi.Tests
{
    public class TestPlanTests
    {
        /// <summary>
        /// Blocks on Result to read the body synchronously; JObject.Parse throws if the body is not
        /// a JSON object, so it only suits endpoints that answer with an object.
        /// </summary>
        static JObject Json(HttpResponseMessage response) => JObject.Parse(response.Content.ReadAsStringAsync().Result);

        /// <summary>
        /// Saves the plan to XML in memory and posts it as text/plain. The OK assertion makes a
        /// failed load stop the test here rather than at a later, less clear check.
        /// </summary>
        static void Load(SessionHost host, TestPlan plan, string name = "Plan")
        {
            var xml = new MemoryStream();
            plan.Save(xml);
            var response = host.Send(HttpMethod.Post, $"/testplan?name={name}", Encoding.UTF8.GetString(xml.ToArray()), "text/plain");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        /// <summary>
        /// Adds the steps to the plan's top level in argument order; with no arguments the plan is
        /// empty.
        /// </summary>
        static TestPlan Plan(params ITestStep[] steps)
        {
            var plan = new TestPlan();
            foreach (var step in steps) plan.ChildTestSteps.Add(step);
            return plan;
        }

        /// <summary>
        /// Searches every nesting depth of the session's loaded plan; Single throws if no step or
        /// more than one step has the name, so each test gives its steps unique names.
        /// </summary>
        static ITestStep Step(SessionHost host, string name) =>
            host.Session.TestPlan.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All).Single(s => s.Name == name);

        /// <summary>
        /// Sends the whole string as one final text frame and blocks until the send finishes.
        /// </summary>
        static void SendText(WebSocket socket, string text) =>
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        [Fact]
        public void PlanIsLoadedAndReadBackAndBadXmlKeepsIt()
        {
            using var host = new SessionHost();
            Load(host, Plan(new DelayStep { Name = "Wait", DelayMs = 7 }), "MyPlan");
            var xml = host.Get("/testplan");
            Assert.Contains(typeof(DelayStep).FullName, xml);
            Assert.Contains("<DelayMs>7</DelayMs>", xml);
            Assert.Equal("MyPlan", host.Session.TestPlan.Name);

            // The first body is well-formed XML that is not a plan, the second is not XML at all;
            // both must be refused while the plan loaded above, with its single Wait step, stays
            // in place.
            Assert.Equal(HttpStatusCode.BadRequest, host.Send(HttpMethod.Post, "/testplan", "<NotAPlan/>", "text/plain").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, host.Send(HttpMethod.Post, "/testplan", "no xml", "text/plain").StatusCode);
            Assert.Equal("Wait", Assert.Single(host.Session.TestPlan.ChildTestSteps).Name);
        }

        [Fact]
        public void StepsAreAddedRenamedMovedAndRemoved()
        {
            using var host = new SessionHost();
            Load(host, Plan(new ParentStep { Name = "P" }, new DelayStep { Name = "A" }, new DelayStep { Name = "B" }, new DelayStep { Name = "C" }, new ParentStep { Name = "Q" }));
            using var events = host.Connect("/events");
            var steps = JObject.Parse(host.Get("/testplan/steps"));
            // Indexes the top-level step objects by name; ToDictionary throws on a duplicate name.
            var all = ((JArray)steps["ChildTestSteps"]).Cast<JObject>().ToDictionary(s => (string)s["Name"]);

            all["A"]["Name"] = "A2";
            all["A"]["Enabled"] = false;
            // The posted JSON is the whole new tree: B nests under P, A is renamed and disabled,
            // an entry with only a TypeName adds a step, and C, being left out, is removed.
            all["P"]["ChildTestSteps"] = new JArray(all["B"]);
            steps["ChildTestSteps"] = new JArray(all["P"], all["A"], new JObject { ["TypeName"] = typeof(DelayStep).FullName }, all["Q"]);
            Assert.Equal(HttpStatusCode.OK, host.Send(HttpMethod.Post, "/testplan/steps", steps.ToString()).StatusCode);

            var plan = host.Session.TestPlan.ChildTestSteps;
            // The added step carries no name in the JSON, and here it ends up as "Delay Step", the
            // DelayStep Display name.
            Assert.Equal(new[] { "P", "A2", "Delay Step", "Q" }, plan.Select(s => s.Name));
            Assert.False(plan[1].Enabled);
            Assert.Equal("B", Assert.Single(plan[0].ChildTestSteps).Name);
            // Moving B must also set its Parent link to P.
            Assert.Same(plan[0], plan[0].ChildTestSteps[0].Parent);
            // The events socket was opened before the edit, so the change has to reach it as a
            // TestPlanChanged message.
            Assert.NotNull(SessionHost.ReceiveUntil(events, "TestPlanChanged"));

            // B moves on into Q, which comes after P, so P has let it go first.
            steps = JObject.Parse(host.Get("/testplan/steps"));
            // After the first edit the order is P, A2, Delay Step, Q, so index 0 is P and index 3
            // is Q.
            var parents = (JArray)steps["ChildTestSteps"];
            parents[3]["ChildTestSteps"] = new JArray(parents[0]["ChildTestSteps"][0]);
            parents[0]["ChildTestSteps"] = new JArray();
            Assert.Equal(HttpStatusCode.OK, host.Send(HttpMethod.Post, "/testplan/steps", steps.ToString()).StatusCode);
            Assert.Empty(plan[0].ChildTestSteps);
            Assert.Same(plan[3], Assert.Single(plan[3].ChildTestSteps).Parent);
        }

        [Fact]
        public void RunGivesVerdictResultsAndRunId()
        {
            using var host = new SessionHost();
            // Waiting before any run has started is refused with BadRequest rather than waited
            // out.
            Assert.Equal(HttpStatusCode.BadRequest, host.Send(HttpMethod.Get, "/testplan/wait?timeout=100").StatusCode);
            Load(host, Plan(new PublishStep()));
            // With data=true the ResultPublished message carries the published table, which is
            // read below.
            using var results = host.Connect("/results?data=true");
            // Waits 100 ms after connecting before starting the run.
            Thread.Sleep(100);
            host.Send(HttpMethod.Post, "/testplan/run");
            Assert.Equal("Pass", (string)Json(host.Send(HttpMethod.Get, "/testplan/wait?timeout=10000"))["Verdict"]);

            var statuses = new List<string>();
            JObject table = null;
            // Reads messages until the run's completion message arrives.
            while (!statuses.Contains("TestPlanRunCompleted"))
            {
                var message = JObject.Parse(SessionHost.Receive(results));
                statuses.Add((string)message["Status"]);
                if ((string)message["Status"] == "ResultPublished") table = (JObject)message["ResultTable"];
            }
            // Sorting by the fixed order before comparing means each of the five statuses must
            // arrive exactly once, whatever their arrival order. An unknown status gets index -1,
            // sorts first and fails the comparison.
            Assert.Equal(new[] { "TestPlanRunStart", "TestStepRunStart", "ResultPublished", "TestStepRunCompleted", "TestPlanRunCompleted" }, statuses.OrderBy(s => Array.IndexOf(new[] { "TestPlanRunStart", "TestStepRunStart", "ResultPublished", "TestStepRunCompleted", "TestPlanRunCompleted" }, s)));
            Assert.Equal("Measurements", (string)table["Name"]);
            Assert.Equal("Voltage", (string)table["Columns"][0]["Name"]);

            var session = JObject.Parse(host.Get("/session"))["Properties"];
            // LastVerdict is reported as the verdict's numeric enum value in string form, the
            // value of (int)Verdict.Pass.
            Assert.Equal(((int)Verdict.Pass).ToString(), (string)session["LastVerdict"]["Value"]);
            Assert.Equal(host.Session.TestPlanRunId.ToString(), (string)session["TestPlanRunId"]);
        }

        [Fact]
        public void BreakpointHoldsPauseStepsJumpMovesRunGoesOnAndAbortEnds()
        {
            using var host = new SessionHost();
            Load(host, Plan(new DelayStep { Name = "A" }, new DelayStep { Name = "B" }, new DelayStep { Name = "C" }));
            var a = Step(host, "A");
            var b = Step(host, "B");
            // Jumping with no run in progress is refused.
            Assert.Equal(HttpStatusCode.BadRequest, host.Send(HttpMethod.Post, $"/testplan/jump/{a.Id}").StatusCode);
            // Sets a breakpoint on B, which the list endpoint must then return as its only entry.
            host.Send(HttpMethod.Post, $"/testplan/breakpoints/{b.Id}");
            Assert.Equal(b.Id.ToString(), (string)JArray.Parse(host.Get("/testplan/breakpoints")).Single());
            using var results = host.Connect("/results");
            Thread.Sleep(100);

            host.Send(HttpMethod.Post, "/testplan/run");
            // The run starts at A and holds before B, reporting it in a Breaking message.
            Assert.Contains("\"B\"", SessionHost.ReceiveUntil(results, "Breaking"));
            // While held, a 100 ms wait runs out and answers RequestTimeout instead of blocking.
            Assert.Equal(HttpStatusCode.RequestTimeout, host.Send(HttpMethod.Get, "/testplan/wait?timeout=100").StatusCode);
            // Pausing while held at B lets B run and breaks again at the next step, C.
            host.Send(HttpMethod.Post, "/testplan/pause");
            Assert.Contains("\"C\"", SessionHost.ReceiveUntil(results, "Breaking"));
            // The held step takes its jump only once it waits, a moment after the Breaking message.
            var jumped = false;
            // Tries the jump up to 50 times, 20 ms apart, so about one second in all.
            for (int i = 0; i < 50 && !jumped; i++)
            {
                jumped = host.Send(HttpMethod.Post, $"/testplan/jump/{a.Id}").StatusCode == HttpStatusCode.OK;
                if (!jumped) Thread.Sleep(20);
            }
            Assert.True(jumped);
            // The jump sends execution back to A, where it is held again.
            Assert.Contains("\"A\"", SessionHost.ReceiveUntil(results, "Breaking"));
            // Resuming from A runs into B's breakpoint again.
            host.Send(HttpMethod.Post, "/testplan/run");
            Assert.Contains("\"B\"", SessionHost.ReceiveUntil(results, "Breaking"));
            // Resuming from B lets B and C finish, and the run passes.
            host.Send(HttpMethod.Post, "/testplan/run");
            Assert.Equal("Pass", (string)Json(host.Send(HttpMethod.Get, "/testplan/wait?timeout=10000"))["Verdict"]);

            // The breakpoint stays set for a new run, so it holds at B again; aborting there ends
            // the run with the Aborted verdict.
            host.Send(HttpMethod.Post, "/testplan/run");
            Assert.Contains("\"B\"", SessionHost.ReceiveUntil(results, "Breaking"));
            host.Send(HttpMethod.Post, "/testplan/abort");
            Assert.Equal("Aborted", (string)Json(host.Send(HttpMethod.Get, "/testplan/wait?timeout=10000"))["Verdict"]);
        }

        [Fact]
        public void ExternalParameterIsListedAndSetsTheStep()
        {
            using var host = new SessionHost();
            var step = new DelayStep();
            var plan = Plan(step);
            // Exposes DelayMs as the external parameter named "Delay", which is the key read and
            // written below.
            plan.ExternalParameters.Add(step, TypeData.GetTypeData(step).GetMember(nameof(DelayStep.DelayMs)), "Delay");
            Load(host, plan);
            var parameters = JObject.Parse(host.Get("/testplan/externalparameters"));
            // Values travel as strings: the DelayStep default of 1 reads as "1", and posting "25"
            // sets DelayMs to 25 on the session's step.
            Assert.Equal("1", (string)parameters["Delay"]["Value"]);
            parameters["Delay"]["Value"] = "25";
            host.Send(HttpMethod.Post, "/testplan/externalparameters", parameters.ToString());
            Assert.Equal(25, ((DelayStep)host.Session.TestPlan.ChildTestSteps[0]).DelayMs);
        }

        [Fact]
        public void InteractionIsAnsweredByAClientAndSkippedWithoutOne()
        {
            using var host = new SessionHost();
            Load(host, Plan(new AskStep()));
            // A client that sends a bad message and one that goes away without closing leave no client behind.
            var dropped = host.Connect("/interactions");
            SendText(dropped, "not an answer");
            Thread.Sleep(100);
            dropped.Abort();
            // Waits half a second after the abort before the run starts.
            Thread.Sleep(500);
            host.Send(HttpMethod.Post, "/testplan/run");
            // AskStep requests with a 20 s timeout, longer than this 10 s wait, so Pass here means
            // the request was skipped with no client, not left to time out; Answer keeps the
            // Question default "none".
            Assert.Equal("Pass", (string)Json(host.Send(HttpMethod.Get, "/testplan/wait?timeout=10000"))["Verdict"]);
            Assert.Equal("none", ((AskStep)host.Session.TestPlan.ChildTestSteps[0]).Answer);

            using var interactions = host.Connect("/interactions");
            Thread.Sleep(100);
            host.Send(HttpMethod.Post, "/testplan/run");
            // The first message on the socket is the request for the step's Question object.
            var request = JObject.Parse(SessionHost.Receive(interactions));
            Assert.Equal("Question", (string)request["Title"]);
            var answer = (JObject)request["Requests"][0];
            answer["Answer"]["Value"] = "forty-two";
            // The reply must echo the request Id and return the edited request entry.
            SendText(interactions, new JObject { ["Id"] = request["Id"], ["Requests"] = new JArray(answer) }.ToString());
            Assert.Equal("Pass", (string)Json(host.Send(HttpMethod.Get, "/testplan/wait?timeout=10000"))["Verdict"]);
            Assert.Equal("forty-two", ((AskStep)host.Session.TestPlan.ChildTestSteps[0]).Answer);
        }

        [Fact]
        public void AllowAsChildForStepsAndForAType()
        {
            using var host = new SessionHost();
            Load(host, Plan(new ParentStep { Name = "P" }, new DelayStep { Name = "A" }));
            var p = Step(host, "P");
            var a = Step(host, "A");
            // The body is a JSON array of step ids. PlanChild says A may sit at the plan's top
            // level, and StepChild lists P as the only step that accepts it, since ParentStep
            // carries AllowAnyChild.
            var forSteps = Json(host.Send(HttpMethod.Post, "/testplan/allowaschild", new JArray(a.Id.ToString()).ToString()));
            Assert.True((bool)forSteps["PlanChild"]);
            Assert.Equal(p.Id.ToString(), (string)forSteps["StepChild"].Single());
            // The same query by type name gives the same parent list.
            var forType = JObject.Parse(host.Get($"/testplan/allowaschild/{typeof(DelayStep).FullName}"));
            Assert.Equal(p.Id.ToString(), (string)forType["StepChild"].Single());
            // A type name that resolves to no step type is refused.
            Assert.Equal(HttpStatusCode.BadRequest, host.Send(HttpMethod.Get, "/testplan/allowaschild/No.Such.Step").StatusCode);
        }

        /// <summary>
        /// AdapterEngine.Reflect takes its target by ref as a DataObject, so a DObject is held in a
        /// DataObject local and cast back afterwards.
        /// </summary>
        static DObject Reflect(object obj)
        {
            DataObject data = new DObject();
            AdapterEngine.Reflect(ref data, obj);
            return (DObject)data;
        }

        [Fact]
        public void SweepLoopsShowEditAndSetTheirChildSteps()
        {
            using var host = new SessionHost();
            var sweep = new SweepLoop();
            sweep.ChildTestSteps.Add(new RecordStep());
            // The range loop's three points from 5 to 7 give its child the values 5, 6 and 7.
            var range = new SweepLoopRange { SweepStart = 5, SweepStop = 7, SweepPoints = 3 };
            range.ChildTestSteps.Add(new RecordStep());
            Load(host, Plan(sweep, range));
            var steps = JObject.Parse(host.Get("/testplan/steps?properties=Sweep Members"));
            // Option "0" of Sweep Members is the Value member of the child RecordStep.
            Assert.Equal("Value", (string)steps["ChildTestSteps"][0]["Sweep Members"]["Values"]["0"]["Text"]);

            object loop = host.Session.TestPlan.ChildTestSteps[0];
            var data = Reflect(loop);
            ((DObject)data["Properties"])["SweepMembers"] = new DObject { ["Value"] = new DArray { new DValue("0") } };
            AdapterEngine.ReflectBack(data, ref loop);
            data = Reflect(loop);
            var rows = (DArray)((DObject)((DObject)data["Properties"])["SweepParameters"])["Value"];
            // The first row starts with Value's current value, 0.
            Assert.Equal("0", (string)((DValue)((DObject)((DObject)rows[0])["0"])["Value"]).Value);
            ((DObject)((DObject)data["Properties"])["SweepParameters"])["Value"] = new DArray
            {
                new DObject { ["0"] = new DObject { ["Value"] = new DValue("2") } },
                new DObject { ["0"] = new DObject { ["Value"] = new DValue("3") } }
            };
            AdapterEngine.ReflectBack(data, ref loop);

            object rangeStep = host.Session.TestPlan.ChildTestSteps[1];
            data = Reflect(rangeStep);
            ((DObject)((DObject)data["Properties"])["SweepProperties"])["Value"] = new DArray { new DValue("0") };
            AdapterEngine.ReflectBack(data, ref rangeStep);

            var saved = host.Get("/testplan");
            // Posting the saved XML back reloads the plan, so the sweep settings have to survive
            // an XML round trip.
            Assert.Equal(HttpStatusCode.OK, host.Send(HttpMethod.Post, "/testplan", saved, "text/plain").StatusCode);
            // Seen is static and kept across runs and tests, so it is emptied before this run.
            RecordStep.Seen.Clear();
            host.Send(HttpMethod.Post, "/testplan/run");
            Assert.Equal("Pass", (string)Json(host.Send(HttpMethod.Get, "/testplan/wait?timeout=10000"))["Verdict"]);
            // The plan runs the sweep loop first, then the range loop: 2, 3, then 5, 6, 7.
            Assert.Equal(new[] { 2, 3, 5, 6, 7 }, RecordStep.Seen);
        }

        [Fact]
        public void TimeSpanShowsAndParses()
        {
            using var host = new SessionHost();
            var step = new RecordStep();
            var plan = Plan(step);
            plan.ExternalParameters.Add(step, TypeData.GetTypeData(step).GetMember(nameof(RecordStep.Timeout)), "Timeout");
            Load(host, plan);
            var steps = JObject.Parse(host.Get("/testplan/steps?properties=Timeout"));
            // The 90 s default shows as minutes and seconds.
            Assert.Equal("1 min 30 s", (string)steps["ChildTestSteps"][0]["Timeout"]["Value"]);

            var parameters = JObject.Parse(host.Get("/testplan/externalparameters"));
            // The parts are added: 1.5 h plus 30 min gives 2 h.
            parameters["Timeout"]["Value"] = "1.5 h 30min";
            host.Send(HttpMethod.Post, "/testplan/externalparameters", parameters.ToString());
            Assert.Equal(TimeSpan.FromHours(2), ((RecordStep)host.Session.TestPlan.ChildTestSteps[0]).Timeout);

            // Text that cannot be parsed is reported under the parameter's Errors, and the step
            // keeps its 2 h.
            parameters["Timeout"]["Value"] = "soon";
            var answer = Json(host.Send(HttpMethod.Post, "/testplan/externalparameters", parameters.ToString()));
            Assert.Contains("could not be parsed as a TimeSpan", answer["Timeout"]["Errors"].ToString());
            Assert.Equal(TimeSpan.FromHours(2), ((RecordStep)host.Session.TestPlan.ChildTestSteps[0]).Timeout);
        }
    }
}
