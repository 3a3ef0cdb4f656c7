using OpenTap;

namespace Keysight.Tap.Plugins.RestApi.Listeners
{
    /// <summary>
    /// A run of a step or a plan with the event it is at, such as "TestStepRunStart".
    /// </summary>
    public class Result
    {
        public string Status { get; }

        public TestRun TestRun { get; }

        public Result(TestStepRun stepRun, string status)
        {
            TestRun = stepRun;
            Status = status;
        }

        public Result(TestPlanRun planRun, string status)
        {
            TestRun = planRun;
            Status = status;
        }
    }
}
