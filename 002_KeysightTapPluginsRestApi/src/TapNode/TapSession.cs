/*
 * Holds one OpenTAP test plan for the REST API and runs it on a background TapThread, with
 * breakpoint and single-step control. Loading, renaming and listing steps either replace or read
 * the TestPlan field. ExecutePlan hooks WaitForNextBreakPoint onto BreakOffered. When the run
 * ends, the run thread unhooks that handler and sets RunCompletedEvent, which WaitForCompletion
 * waits on. A paused break blocks until RunPlan or PauseNextPossibleStep increments
 * _currentBreakPointId, or until jumpToStepAction is called. _lockObject guards the running flag,
 * the stepping flag, the counter and the breakpoint set, which request threads and the run thread
 * share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Http;
using global::Tap.Plugins.ObjectModel;
using global::Tap.Plugins.ObjectModel.Adapters;
using OpenTap;
using Keysight.Tap.Plugins.RestApi.Listeners;

namespace Keysight.Tap.Plugins.RestApi.TapNode
{
    public class TapSession: ITapSession    {
        /// <summary>
        /// Loading and renaming replace this reference with a new TestPlan instance rather than
        /// changing the existing one, so a previously read reference keeps pointing at the old
        /// plan.
        /// </summary>
        public TestPlan TestPlan;
        private readonly object _lockObject = new object();

        /// <summary>
        /// Set under the lock by ExecutePlan before the run thread starts, and cleared when the
        /// break handler is unhooked; TryLoadPlan reads it to refuse swapping plans during a run.
        /// </summary>
        internal bool TestPlanRunning;
        /// <summary>
        /// Starts signalled, so a wait with no run pending returns at once; ExecutePlan resets it
        /// and the run thread sets it again after execution.
        /// </summary>
        internal ManualResetEvent RunCompletedEvent = new ManualResetEvent(initialState: true);
        /// <summary>
        /// The last started run thread; AbortTestPlan aborts it, and the run's finally block
        /// compares it with the current thread to tell whether a newer run has begun.
        /// </summary>
        private TapThread _runThread;
        /// <summary>
        /// Holds the result of the most recent Execute and stays null until the first run finishes,
        /// which WaitForCompletion reports as not started.
        /// </summary>
        internal TestPlanRun PlanRun;

        //SingleStep debug properties
        private int _currentBreakPointId;
        /// <summary>
        /// When true, every offered break pauses; when false, breaks pass unless the step is in the
        /// breakpoint set. A paused break waits until _currentBreakPointId moves past the value it
        /// captured.
        /// </summary>
        private bool _singleSteppingStarted;

        //External parameters
        readonly ExternalParametersAdapter externalParametersAdapter = new ExternalParametersAdapter();

        private static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);

        internal readonly EventListener eventListener;
        internal ApiResultListener apiResultListener { get; private set; }
        /// <summary>
        /// Set only while a break is waiting; calling it makes the run jump to the given step and
        /// releases that one wait without changing the shared counter.
        /// </summary>
        public Action<Guid> jumpToStepAction;
        /// <summary>
        /// Step ids as Guid strings, matched against TestStepRun.TestStepId.ToString() when a break
        /// is offered.
        /// </summary>
        private HashSet<string> _breakPointTestSteps = new HashSet<string>();

        public string Name
        {
            get {
                return this.TestPlan.Name;
            }
            set {
                // Validation comes first, so an invalid name throws before the plan is reloaded.
                CheckValidFileName(value);
                RenameTestPlan(value);
            }
        }
        private void CheckValidFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars().ToList();
            // Example: "my/plan" throws and lists "/" as the offending character, because '/' is
            // in the invalid file-name set.
            if(value.Any(s => invalid.Contains(s)))
            {
                throw new ArgumentException("TestPlan name must be a valid filename. Name '"+value+"' contains the following invalid chars: "+ string.Join(" ", invalid.Where(s => value.Contains(s))));
            }
        }

        [Browsable(true)]
        public Verdict LastVerdict { get; private set; }

        [Browsable(true)]
        public Guid? TestPlanRunId { get; private set; }

        [Browsable(true)]
        public string ImageId { get; private set; }

        public List<string> GetToggledStepIds()
        {
            lock(_lockObject){
                // Returns a copy taken under the lock, so callers can enumerate it while other
                // threads toggle breakpoints.
                return _breakPointTestSteps.ToList();
            }
        }

        /// <summary>
        /// Toggles a breakpoint for stepId. With a null or empty id it instead prunes ids whose
        /// steps are no longer in the plan and returns true; for a toggle it returns the result of
        /// Remove or Add, which is true because Contains was checked first.
        /// </summary>
        public bool UpdateBreakpoints(string stepId)
        {
            var success = false;
            lock (_lockObject)
            {
                //If empty or null -> drop breakpoints of steps no longer in the plan
                if (string.IsNullOrEmpty(stepId))
                {
                    success = true;
                    if (_breakPointTestSteps.Count > 0)
                    {
                        var allSteps = TestPlan.Steps.RecursivelyGetAllTestSteps(TestStepSearch.All);
                        // Example: with breakpoints {A, B} where step B was deleted, the set
                        // becomes {A}; a new set is built rather than edited in place.
                        _breakPointTestSteps = new HashSet<string>(_breakPointTestSteps.Where(breakId => allSteps.Any(step => step.Id.ToString() == breakId)));
                    }
                }
                else
                {
                    //Remove or Add
                    if (_breakPointTestSteps.Contains(stepId))
                    {
                        success = _breakPointTestSteps.Remove(stepId);
                    }
                    else
                    {
                        success = _breakPointTestSteps.Add(stepId);
                    }
                }
            }
            return success;
        }

         #region Constructor
        //Constructor
        public TapSession(EventListener eventListener = null, IResultListener resultListener = null)
        {
            // Only an ApiResultListener is kept; any other result listener type is accepted but
            // not stored, and TestPlanRunId then stays null.
            if (resultListener is ApiResultListener)
            {
                apiResultListener = resultListener as ApiResultListener;
                apiResultListener.TestPlanRunIdUpdated += ApiResultListener_TestRunIdUpdated;
            }
            this.eventListener = eventListener;
            this.ImageId = RestApiServer.ImageID;
            TestPlan = new TestPlan();
            Log.Flush();
        }

        private void ApiResultListener_TestRunIdUpdated(object sender, TestPlanRunIdUpdatedEventArgs e)
        {
            TestPlanRunId = e.TestPlanRunId;
        }
        #endregion

        /// <summary>
        /// Throws while a run is active. On a load error it logs and returns false with the
        /// previous plan still loaded, and it notifies the event listener only on success.
        /// </summary>
        public bool TryLoadPlan(string planXML, string planName = null){
            if(TestPlanRunning == true){
                Log.Warning(RestLog, "Running TestPlan {0}", new[] { this.TestPlan.Name });
                throw new FileLoadException("Warning - Can't switch TestPlan while a TestPlan is executing...");
            }
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(planXML)))
            {
                try
                {
                    stream.Position = 0;
                    // Without a planName, the current directory is passed as Load's path argument.
                    TestPlan = OpenTap.TestPlan.Load(stream, planName ?? Directory.GetCurrentDirectory());
                }
                catch (Exception exc)
                {
                    Log.Error(RestLog, exc);
                    return false;
                }
                eventListener?.TestPlanChanged();
            }
            return true;
        }

        /// <summary>
        /// Serialises the current plan with TestPlan.Save and decodes the bytes as UTF-8.
        /// </summary>
        internal string GetLoadedPlanXml()
        {
            string xml;
            using (MemoryStream stream = new MemoryStream())
            {
                TestPlan.Save(stream);
                xml = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
            return xml;
        }

        // Misc. methods
        private void RenameTestPlan(string testPlanName)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    TestPlan.Save(stream);
                    // Rewinds after Save; otherwise Load would start reading at the end of the
                    // stream.
                    stream.Position = 0;
                    // On any failure the exception is logged and rethrown, and TestPlan keeps the
                    // old instance because this assignment never runs.
                    TestPlan = OpenTap.TestPlan.Load(stream, testPlanName);
                }
            }
            catch (Exception exc)
            {
                Log.Error(RestLog, exc);
                throw;
            }
        }

        /// <summary>
        /// Runs on the plan's execution thread for each offered break. Example: with the counter at
        /// 3, a break captures 3 and spins until PauseNextPossibleStep or RunPlan raises the
        /// counter to 4, or until jumpToStepAction bumps the captured copy.
        /// </summary>
        private void WaitForNextBreakPoint(object sender, BreakOfferedEventArgs args)
        {
            int breakPointId;
            lock (_lockObject)
            {
                // Reaching a step in the breakpoint set switches stepping on, so this break and
                // every later one pause until RunPlan clears the flag.
                if (_breakPointTestSteps.Contains(args.TestStepRun.TestStepId.ToString()) && _singleSteppingStarted == false)
                {
                    _singleSteppingStarted = true;
                }
                if (_singleSteppingStarted == false)
                {
                    return;
                }
                if (apiResultListener != null)
                {
                    Log.Info(RestLog, "Breaking at step '{0}'.", new object[] { args.TestStepRun.TestStepName });
                    apiResultListener.AddProgress(args.TestStepRun, "Breaking...");
                }
                // The counter is captured inside the lock; the wait loop below then reads the
                // field without the lock and polls every 10 ms.
                breakPointId = _currentBreakPointId;
            }


            try
            {
                // The lambda closes over the local breakPointId, so incrementing it ends the loop
                // below for this break only.
                jumpToStepAction = stepId =>
                {
                    args.JumpToStep = stepId;
                    breakPointId++;
                };

                while (breakPointId == _currentBreakPointId){
                    TapThread.Sleep(10);
                }
            }
            finally
            {
                // Cleared once the break is released, so the action is non-null only while a break
                // is waiting.
                jumpToStepAction = null;
            }
        }

        /// <summary>
        /// The caller must hold _lockObject; clearing both flags lets the next run start without
        /// single-stepping.
        /// </summary>
        private void UnListenWaitForNextBreakPoint()
        {
            TestPlan.BreakOffered -= WaitForNextBreakPoint;
            _singleSteppingStarted = false;
            TestPlanRunning = false;
        }

        /// <summary>
        /// Throws if a run is active; otherwise it starts the run thread and returns without
        /// waiting for it.
        /// </summary>
        private void ExecutePlan(IResultListener resultListener = null)
        {
            lock (_lockObject)
            {
                if (TestPlanRunning == true)
                {
                    throw new InvalidOperationException("Testplan already running");
                }
                _singleSteppingStarted = false;
                // Listeners come from the configured ResultSettings, with the optional extra
                // listener appended for this run only.
                var listeners = ComponentSettings<ResultSettings>.Current.ToList();
                if (resultListener != null)
                {
                    listeners.Add(resultListener);
                }
                TestPlanRunning = true;
                // Hooked before the thread starts, so the first break the run offers already
                // reaches the handler.
                TestPlan.BreakOffered += WaitForNextBreakPoint;
                RunCompletedEvent.Reset();
                _runThread = TapThread.Start(() =>
                {
                    Log.Info(RestLog, "Running TestPlan {0}", new[] { TestPlan.Name });
                    try
                    {
                        PlanRun = TestPlan.Execute(listeners, null, null);
                        // LastVerdict is set before the handler is unhooked, so it is already
                        // current when RunCompletedEvent releases waiters.
                        LastVerdict = PlanRun.Verdict;
                        lock (_lockObject)
                        {
                            UnListenWaitForNextBreakPoint();
                        }
                        RunCompletedEvent.Set();
                    }
                    catch (Exception exception)
                    {
                        Log.Error(RestLog, exception);
                        throw;
                    }
                    finally
                    {
                        lock (_lockObject)
                        {
                            // If Execute threw, the normal path never unhooked the break handler.
                            // This unhooks it so the next run does not subscribe it twice. After
                            // the normal path a new run may already have started; its handler,
                            // signal and flag are left alone.
                            if (TestPlanRunning && _runThread == TapThread.Current)
                            {
                                UnListenWaitForNextBreakPoint();
                                RunCompletedEvent.Set();
                            }
                        }
                        Log.Info(RestLog, "Run completed.");
                    }
                }, "");
            }
        }

        /// <summary>
        /// While single-stepping, this acts as continue: it clears stepping and bumps the counter
        /// to release the paused break, then returns without starting a run. Otherwise it starts a
        /// new run.
        /// </summary>
        public void RunPlan(IResultListener resultListener = null)
        {
            lock (_lockObject)
            {
                if (_singleSteppingStarted)
                {
                    _singleSteppingStarted = false;
                    _currentBreakPointId++;
                    return;
                }
            }
            ExecutePlan(resultListener);
        }

        /// <summary>
        /// Starts a run if none is active, then turns stepping on and bumps the counter.
        /// ExecutePlan clears the stepping flag before this sets it, so a fresh run pauses at its
        /// first offered break, while a paused run advances by one break.
        /// </summary>
        public void PauseNextPossibleStep(IResultListener resultListener = null)
        {
            var testPlanRunning = false;
            lock (_lockObject)
            {
                testPlanRunning = TestPlanRunning;
            }
            // The check and the start take the lock separately; if another run starts in between,
            // ExecutePlan throws InvalidOperationException.
            if (!testPlanRunning)
            {
                ExecutePlan(resultListener);
            }
            lock (_lockObject)
            {
                if (_singleSteppingStarted == false)
                {
                    _singleSteppingStarted = true;
                }
                _currentBreakPointId++;
            }
        }

        #region Wrapped TAP Plugin Methods
        /// <summary>
        /// Serialize TestPlan structure
        /// </summary>
        /// <returns>Serialized TestPlan as DObject</returns>
        public DObject GetSteps(string[] properties, HttpContext httpContext)
        {
            // A null property list is treated as empty.
            if (properties == null)
            {
                properties = new string[0];
            }
            var testPlan = new TestPlanWrapper(properties, TestPlan);
            DataObject steps = new DObject();
            HelperMethods.Reflect(ref steps, testPlan, httpContext);
            return steps as DObject;
        }

        /// <summary>
        /// timeOut is in milliseconds, as passed to WaitOne. Because the event starts signalled,
        /// calling this before any run returns at once and throws InvalidOperationException, since
        /// PlanRun is null.
        /// </summary>
        internal DObject WaitForCompletion(int timeOut)
        {
            var completed = RunCompletedEvent.WaitOne(timeOut);
            lock (_lockObject)
            {
                try
                {
                    if (completed)
                    {
                        if (this.PlanRun == null)
                        {
                            throw new InvalidOperationException("TestPlan not started..");
                        }
                        DataObject verdict = new DValue("");
                        AdapterEngine.Reflect(ref verdict, this.PlanRun.Verdict);
                        var planRunResult = new DObject();
                        planRunResult.Add(new DProperty("Verdict", verdict));
                        planRunResult.Add(new DProperty("FailedToStart", new DValue(this.PlanRun.FailedToStart)));

                        return planRunResult;
                    }
                }
                catch (AggregateException ae)
                {
                    // Rethrows the first inner exception of the AggregateException instead of the
                    // wrapper.
                    throw ae.InnerException;
                }
            }
            // Reached only when the wait timed out.
            throw new TimeoutException("Timeout reached. Testplan did not finish execution");
        }


        public DObject GetExternalParameters()
        {
            DataObject externalParameters = new DObject();
            externalParametersAdapter.Reflect(ref externalParameters, this.TestPlan, null);
            return externalParameters as DObject;
        }

        public DataObject SetExternalParameters(DObject returnedExtParas)
        {
            // Boxed into a local because ReflectChanges takes a ref object; reassigning that ref
            // would not change the TestPlan field.
            object testPlan = TestPlan;
            return externalParametersAdapter.ReflectChanges(returnedExtParas, ref testPlan, null);
        }

        public DObject AllowAsChild(List<string> ids)
        {
            var steps = TestPlan.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All).ToList();
            var selectedSteps = steps.Where(o => ids.Contains(o.Id.ToString())).ToList();
            // PlanChild is true when every selected step type may sit directly in a TestPlan and
            // the plan is unlocked. If no ids match, All returns true, so the result then depends
            // only on the lock.
            var selectedStepsCanBeAdded = selectedSteps.All(step => TestStepList.AllowChild(typeof(TestPlan), step.GetType())) && !TestPlan.Locked;

            var testPlanParents = new HashSet<ITestStep>(steps.Except(selectedSteps));
            // Example: selecting a sequence S that contains C excludes both S (selected) and C (a
            // descendant of S), so a step is never offered as a parent of itself.
            testPlanParents.RemoveWhere(noSelected => selectedSteps.Any(selected => IsParent(selected, noSelected)));
            // A remaining step is kept only if it accepts every selected step's type.
            testPlanParents.RemoveWhere(potentialParent => selectedSteps.Any(step => !TestStepList.AllowChild(potentialParent.GetType(), step.GetType())));
            var testPlanParentsIds = testPlanParents.Select(parent => new DValue(parent.Id.ToString())).ToList();

            return GetAllowAsChildObject(selectedStepsCanBeAdded, testPlanParentsIds);
        }

        internal void AbortTestPlan()
        {
            // Does nothing if no run has been started; the reference is not cleared after
            // aborting.
            if (_runThread != null)
            {
                _runThread.Abort();
            }
        }

        private bool IsParent(ITestStep parent, ITestStep child)
        {
            // Walks up the Parent chain and stops at the first parent that is not an ITestStep.
            for (var parentStep = child.Parent; parentStep is ITestStep; parentStep = parentStep.Parent)
            {
                if (parentStep == parent)
                {
                    return true;
                }
            }
            return false;
        }

        private DObject GetAllowAsChildObject(bool canAddToPlan, List<DValue> potentialParentSteps)
        {
            DArray parentsList = new DArray();
            foreach(var parentStep in potentialParentSteps)
            {
                parentsList.Add(parentStep);
            }
            DObject result = new DObject();
            result.Add("PlanChild", new DValue(canAddToPlan));
            result.Add("StepChild", parentsList);
            return result;
        }

        /// <summary>
        /// Returns the same result shape for a step type not yet in the plan: no steps are
        /// excluded, and only type rules and the plan lock apply.
        /// </summary>
        public DObject AllowAsChild(Type theStep)
        {
            var steps = TestPlan.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All).ToList();
            var testPlanCanContainStep = TestStepList.AllowChild(typeof(TestPlan), theStep) && !TestPlan.Locked;
            var possibleParents = steps.Where(potentialParent => TestStepList.AllowChild(potentialParent.GetType(), theStep)).Select(parent => new DValue(parent.Id.ToString())).ToList();

            return GetAllowAsChildObject(testPlanCanContainStep, possibleParents);
        }
        #endregion
    }
}
