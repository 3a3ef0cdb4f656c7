/*
 * Carries the id of a test plan run to handlers of a run-id update.
 */
using System;

namespace Keysight.Tap.Plugins.RestApi.Listeners
{
    public class TestPlanRunIdUpdatedEventArgs : EventArgs
    {
        public Guid TestPlanRunId { get; }

        public TestPlanRunIdUpdatedEventArgs(Guid testPlanRunId)
        {
            TestPlanRunId = testPlanRunId;
        }
    }
}
