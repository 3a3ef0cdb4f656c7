// Stand-in for the test engine's basic sweep steps.
using System;
using System.Collections.Generic;

namespace OpenTap.Plugins.BasicSteps
{
    public class SweepParam { }

    [AllowAnyChild]
    public class SweepLoop : TestStep
    {
        public List<IMemberData> SweepMembers { get; set; } = new List<IMemberData>();
        public List<SweepParam> SweepParameters { get; set; } = new List<SweepParam>();
        public override void Run() => throw new NotImplementedException();
    }

    [AllowAnyChild]
    public class SweepLoopRange : TestStep
    {
        public override void Run() => throw new NotImplementedException();
    }
}
