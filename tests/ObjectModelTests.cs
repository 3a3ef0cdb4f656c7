using OpenTap;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Adapters;
using Tap.Plugins.ObjectModel.Serializers;
using Xunit;

namespace RestApi.Tests
{
    public class ObjectModelTests
    {
        /// <summary> The README's example. </summary>
        [Fact]
        public void PlanRoundTripsThroughJson()
        {
            var plan = new TestPlan();
            plan.ChildTestSteps.Add(new DelayStep { Name = "Step 1" });

            DataObject data = new DObject();
            AdapterEngine.Reflect(ref data, new TestPlanWrapper(new string[0], plan));
            string json = new JsonSerializer().Serialize(data);
            Assert.Contains("\"Name\":\"Step 1\"", json);

            var edited = new JsonSerializer().Deserialize(json.Replace("\"Step 1\"", "\"Renamed\""));
            var wrapper = new TestPlanWrapper(new string[0], plan);
            AdapterEngine.ReflectBack(edited, ref wrapper);
            Assert.Equal("Renamed", plan.ChildTestSteps[0].Name);
        }
    }
}
