// Stand-in for the test engine's test plan: a plain XML of its own for loading and saving, external
// parameters, and a run of the enabled steps in order on the calling thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace OpenTap
{
    public class TestPlan : ITestStepParent
    {
        static readonly TraceSource log = Log.CreateSource("TestPlan");

        public string Name { get; private set; } = "Untitled";
        public ITestStepParent Parent => null;
        public TestStepList ChildTestSteps { get; }
        public TestStepList Steps => ChildTestSteps;
        public ExternalParameters ExternalParameters { get; }
        public bool Locked { get; set; }
        public bool IsRunning { get; private set; }
        public bool Aborted { get; private set; }

        /// <summary> Raised on the run thread before each step runs. A handler may hold the run, or set JumpToStep. </summary>
        public event EventHandler<BreakOfferedEventArgs> BreakOffered;

        public TestPlan()
        {
            ChildTestSteps = new TestStepList(this);
            ExternalParameters = new ExternalParameters(this);
        }

        internal void OfferBreak(BreakOfferedEventArgs args) => BreakOffered?.Invoke(this, args);

        /// <summary> Writes the plan: each step with its type, id and settings, and the external parameters. </summary>
        public void Save(Stream stream)
        {
            XElement steps(TestStepList list) => new XElement("Steps", list.Select(step =>
            {
                var element = new XElement("Step", new XAttribute("type", step.GetType().FullName));
                ObjectXml.WriteMembers(element, step);
                if (step.ChildTestSteps.Count > 0) element.Add(steps(step.ChildTestSteps));
                return element;
            }));
            var root = new XElement("TestPlan", new XAttribute("Locked", Locked), steps(ChildTestSteps),
                new XElement("ExternalParameters", ExternalParameters.Entries.Select(p => new XElement("Parameter",
                    new XAttribute("Name", p.Name),
                    p.Links.Select(l => new XElement("Link", new XAttribute("Step", l.Step.Id), new XAttribute("Member", l.Member.Name)))))));
            using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true });
            new XDocument(root).Save(writer);
        }

        /// <summary> Reads a plan written by Save. The plan is named after the file name in path. </summary>
        public static TestPlan Load(Stream stream, string path)
        {
            var root = XDocument.Load(stream).Root;
            if (root?.Name != "TestPlan") throw new FormatException("The XML is not a test plan.");
            var plan = new TestPlan { Name = Path.GetFileNameWithoutExtension(path) };
            plan.Locked = (bool?)root.Attribute("Locked") ?? false;
            var reader = new ObjectXml();
            void readSteps(XElement element, TestStepList into)
            {
                foreach (var e in element?.Elements("Step") ?? Enumerable.Empty<XElement>())
                {
                    var typeName = (string)e.Attribute("type");
                    var type = ObjectXml.FindType(typeName) ?? throw new FormatException($"Unknown test step type '{typeName}'.");
                    var step = (ITestStep)Activator.CreateInstance(type);
                    reader.ReadMembers(e, step);
                    reader.Steps[step.Id] = step;
                    into.Add(step);
                    readSteps(e.Element("Steps"), step.ChildTestSteps);
                }
            }
            readSteps(root.Element("Steps"), plan.ChildTestSteps);
            reader.RunFixups();
            foreach (var p in root.Element("ExternalParameters")?.Elements("Parameter") ?? Enumerable.Empty<XElement>())
                foreach (var link in p.Elements("Link"))
                    if (reader.Steps.TryGetValue((Guid)link.Attribute("Step"), out var step) && TypeData.GetTypeData(step).GetMember((string)link.Attribute("Member")) is IMemberData member)
                        plan.ExternalParameters.Add(step, member, (string)p.Attribute("Name"));
            return plan;
        }

        /// <summary> Runs the enabled steps in order on this thread and returns the run. An abort of the running TapThread ends it with verdict Aborted. </summary>
        public TestPlanRun Execute(IEnumerable<IResultListener> resultListeners, IEnumerable<ResultParameter> metaDataParameters = null, IEnumerable<ITestStep> stepsOverride = null)
        {
            var execution = new PlanExecution(this, resultListeners?.ToArray() ?? Array.Empty<IResultListener>());
            var run = new TestPlanRun(this, metaDataParameters);
            var watch = Stopwatch.StartNew();
            IsRunning = true;
            Aborted = false;
            try
            {
                foreach (var listener in execution.Listeners)
                {
                    try { listener.OnTestPlanRunStart(run); }
                    catch (Exception e)
                    {
                        log.Error("Result listener '{0}' failed at the start of the run: {1}", listener, e.Message);
                        run.FailedToStart = true;
                    }
                }
                if (run.FailedToStart)
                    run.Verdict = Verdict.Error;
                else
                    run.Verdict = execution.RunSteps((stepsOverride ?? ChildTestSteps).ToList(), run.Id);
            }
            catch (OperationCanceledException)
            {
                run.Verdict = Verdict.Aborted;
                Aborted = true;
                log.Warning("Test plan run aborted.");
            }
            finally
            {
                run.Duration = watch.Elapsed;
                IsRunning = false;
                execution.Notify(l => l.OnTestPlanRunCompleted(run, new MemoryStream()));
            }
            return run;
        }
    }

    /// <summary> One run of a plan: the listeners and the abort of the thread it runs on. </summary>
    internal class PlanExecution
    {
        static readonly TraceSource log = Log.CreateSource("TestPlan");
        readonly TestPlan plan;
        internal readonly IResultListener[] Listeners;
        readonly CancellationToken abort = TapThread.Current.AbortToken;

        internal PlanExecution(TestPlan plan, IResultListener[] listeners)
        {
            this.plan = plan;
            Listeners = listeners;
        }

        internal void Notify(Action<IResultListener> call)
        {
            foreach (var listener in Listeners)
            {
                try { call(listener); }
                catch (Exception e) { log.Error("Result listener '{0}' failed: {1}", listener, e.Message); }
            }
        }

        internal void Publish(Guid stepRunId, ResultTable table) => Notify(l => l.OnResultPublished(stepRunId, table));

        /// <summary> Runs the enabled steps of one list in order, offering a break before each; returns their worst verdict. </summary>
        internal Verdict RunSteps(List<ITestStep> steps, Guid parentRunId)
        {
            var verdict = Verdict.NotSet;
            for (int i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                if (!step.Enabled) continue;
                abort.ThrowIfCancellationRequested();
                var run = new TestStepRun(step, parentRunId);
                var args = new BreakOfferedEventArgs(run);
                plan.OfferBreak(args);
                abort.ThrowIfCancellationRequested();
                if (args.JumpToStep is Guid target)
                {
                    int j = steps.FindIndex(s => s.Id == target);
                    if (j >= 0)
                    {
                        i = j - 1;
                        continue;
                    }
                    log.Warning("Cannot jump to step {0}: it is not beside step '{1}'.", target, step.Name);
                }
                RunStep(step, run);
                if (step.Verdict > verdict) verdict = step.Verdict;
            }
            return verdict;
        }

        void RunStep(ITestStep step, TestStepRun run)
        {
            var testStep = step as TestStep;
            Notify(l => l.OnTestStepRunStart(run));
            var watch = Stopwatch.StartNew();
            if (testStep != null)
            {
                testStep.Verdict = Verdict.NotSet;
                testStep.Execution = this;
                testStep.StepRun = run;
            }
            try
            {
                step.Run();
            }
            catch (OperationCanceledException)
            {
                if (testStep != null) testStep.Verdict = Verdict.Aborted;
                throw;
            }
            catch (Exception e)
            {
                log.Error("Step '{0}' failed: {1}", step.Name, e.Message);
                if (testStep != null) testStep.Verdict = Verdict.Error;
            }
            finally
            {
                run.Duration = watch.Elapsed;
                run.Verdict = step.Verdict;
                Notify(l => l.OnTestStepRunCompleted(run));
            }
        }
    }

    public class BreakOfferedEventArgs : EventArgs
    {
        public TestStepRun TestStepRun { get; }
        /// <summary> Set by a handler to go on from another step of the same list instead. </summary>
        public Guid? JumpToStep { get; set; }

        public BreakOfferedEventArgs(TestStepRun testStepRun) => TestStepRun = testStepRun;
    }

    /// <summary> A thread whose work can be aborted: Abort cancels its AbortToken, which Sleep and the plan run check. </summary>
    public class TapThread
    {
        static readonly TraceSource log = Log.CreateSource("TapThread");
        [ThreadStatic] static TapThread current;
        readonly CancellationTokenSource abort = new CancellationTokenSource();

        public static TapThread Current => current ??= new TapThread();
        public CancellationToken AbortToken => abort.Token;

        public static TapThread Start(Action action, string name)
        {
            var thread = new TapThread();
            new Thread(() =>
            {
                current = thread;
                try { action(); }
                catch (Exception e) { log.Debug(e); }
            }) { IsBackground = true, Name = name }.Start();
            return thread;
        }

        /// <summary> Waits, and throws OperationCanceledException if the current thread is aborted meanwhile. </summary>
        public static void Sleep(int milliseconds)
        {
            if (Current.AbortToken.WaitHandle.WaitOne(milliseconds)) throw new OperationCanceledException(Current.AbortToken);
        }

        public void Abort() => abort.Cancel();
    }
}
