/*
 * Turns OpenTAP result-listener callbacks into JSON text and hands it to a ResultsMessageHandler
 * for sending over WebSockets. Every callback passes a status label such as "TestStepRunStart" to
 * an AddProgress overload. Each overload reflects the run or result table into a DObject and
 * serializes it. Plan-run callbacks also store the plan run's Id in TestPlanRunId, which raises
 * TestPlanRunIdUpdated whenever the Id changes. Step and plan events go to all sockets. Result
 * tables go only to the handler's SendResultsWebSockets list, and are not built at all while that
 * list is empty.
 */
using Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware;
using System;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;
using OpenTap;
using System.ComponentModel;

namespace Keysight.Tap.Plugins.RestApi.Listeners
{
    [Display("WebSocket", "REST-API WebSocket Resultlistener", "REST-API Plugin", -10000.0, false, null)]
    [Browsable(false)]
    public class ApiResultListener : ResultListener
    {
        /// <summary>
        /// The setter raises TestPlanRunIdUpdated only on a real change. A run's start and
        /// completion carry the same Id, so subscribers hear about each run once, at its start.
        /// </summary>
        internal Guid TestPlanRunId
        {
            get => _testPlanRunId;
            set
            {
                if (_testPlanRunId != value)
                {
                    _testPlanRunId = value;
                    OnTestPlanRunIdUpdated(new TestPlanRunIdUpdatedEventArgs(_testPlanRunId));
                }
            }
        }

        /// <summary>
        /// Starts as Guid.Empty, so the first plan run with a non-empty Id raises the update event.
        /// </summary>
        private Guid _testPlanRunId { get; set; } = Guid.Empty;

        public ResultsMessageHandler _resultsMessageHandler { get; }

        public ApiResultListener(ResultsMessageHandler resultsMessageHandler)
        {
            Name = "WebSocket";
            _resultsMessageHandler = resultsMessageHandler;
        }

        public override void OnResultPublished(Guid stepRunID, ResultTable result)
        {
            AddProgress(stepRunID, result, "ResultPublished");
        }

        public override void OnTestPlanRunCompleted(TestPlanRun planRun, System.IO.Stream logStream)
        {
            AddProgress(planRun, "TestPlanRunCompleted");
        }

        public override void OnTestPlanRunStart(TestPlanRun planRun)
        {
            AddProgress(planRun, "TestPlanRunStart");
        }

        public override void OnTestStepRunCompleted(TestStepRun stepRun)
        {
            AddProgress(stepRun, "TestStepRunCompleted");
        }

        public override void OnTestStepRunStart(TestStepRun stepRun)
        {
            AddProgress(stepRun, "TestStepRunStart");
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Builds a Result from the step run and status, reflects it into a DObject and serializes
        /// it to JSON. Being async void, it returns to the OpenTAP callback as soon as the send has
        /// to wait, so the test plan does not wait for delivery.
        /// </summary>
        internal async void AddProgress(TestStepRun stepRun, string status)
        {
            DataObject dobj = new DObject();
            AdapterEngine.Reflect(ref dobj, new Result(stepRun, status));
            var text = new JsonSerializer().Serialize(dobj);

            await _resultsMessageHandler.SendMessageToAllAsync(text);
        }

        private async void AddProgress(TestPlanRun planRun, string status)
        {
            // Set before serializing, so TestPlanRunIdUpdated handlers run synchronously and see
            // the new Id before this run's message is sent.
            TestPlanRunId = planRun.Id;
            DataObject dobj = new DObject();
            AdapterEngine.Reflect(ref dobj, new Result(planRun, status));
            var text = new JsonSerializer().Serialize(dobj);

            await _resultsMessageHandler.SendMessageToAllAsync(text);
        }

        /// <summary>
        /// The JSON has three properties: Status, StepRunId (the Guid as a string) and ResultTable
        /// (the reflected table). The reflection and serialization work is skipped when no socket
        /// has subscribed to results.
        /// </summary>
        private async void AddProgress(Guid stepRunID, ResultTable result, string status)
        {
            if (_resultsMessageHandler.SendResultsWebSockets.Count > 0)
            {
                var progress = new DObject
                {
                    new DProperty("Status", new DValue(status)),
                    new DProperty("StepRunId", new DValue(stepRunID.ToString()))
                };
                
                DataObject resultTable = new DObject();
                AdapterEngine.Reflect(ref resultTable, result);
                progress["ResultTable"] = resultTable;
                var serializedText = new JsonSerializer().Serialize(progress);

                await _resultsMessageHandler.SendMessageToListAsync(_resultsMessageHandler.SendResultsWebSockets, serializedText);
            }
        }

        /// <summary>
        /// A subclass can override this hook to react to the new Id; the event is raised only if it
        /// has subscribers.
        /// </summary>
        protected virtual void OnTestPlanRunIdUpdated(TestPlanRunIdUpdatedEventArgs e)
        {
            TestPlanRunIdUpdated?.Invoke(this, e);
        }

        public event EventHandler<TestPlanRunIdUpdatedEventArgs> TestPlanRunIdUpdated;
    }
}
