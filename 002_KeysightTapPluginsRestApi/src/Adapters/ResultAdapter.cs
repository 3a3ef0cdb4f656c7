/*
 * Flattens a Result and its test run into a DObject for output: status, run id, verdict, duration
 * and parameters, plus step identifiers when the run is a TestStepRun. Conversion is one way;
 * ReflectChanges hands the changes back without touching the object.
 */
using Tap.Plugins.ObjectModel;
using OpenTap;
using Keysight.Tap.Plugins.RestApi.Listeners;

namespace Keysight.Tap.Plugins.RestApi.Adapters
{
    [TapObject(Group = "Generic", ObjectType = typeof(Result), Order =-1000)]
    public class ResultAdapter : TapObjectAdapter
    {
        public override void Reflect(ref DataObject value, object obj, System.Collections.Generic.Stack<AdapterAction> actions)
        {
            // Both casts are unchecked, so the caller must pass a DObject and a Result; anything
            // else fails with a null reference below.
            var dObj = value as DObject;
            var result = obj as Result;

            dObj["Status"] = new DValue(result.Status);
            var testrun = result.TestRun;
            dObj["Id"] = new DValue(testrun.Id.ToString());
            dObj["Verdict"] = new DValue(testrun.Verdict.ToString());
            // Duration becomes text in milliseconds, e.g. a 1.5 second run gives "1500 ms".
            dObj["Duration"] = new DValue($"{testrun.Duration.TotalMilliseconds} ms");

            var parameters = new DArray();
            foreach (var resultParameter in testrun.Parameters)
            {
                var dRes = new DObject
                {
                    ["Group"] = new DValue(resultParameter.Group),
                    ["Name"] = new DValue(resultParameter.Name),
                    ["MacroName"] = new DValue(resultParameter.MacroName),
                    ["ParentLevel"] = new DValue(resultParameter.ParentLevel),
                    ["Value"] = new DValue(resultParameter.Value)
                };
                parameters.Add(dRes);
            }

            dObj["Parameters"] = parameters;

            if (result.TestRun is TestStepRun testStepRun)
            {
                // Parent is formatted with ToString, so ParentId holds its text form.
                dObj["ParentId"] = new DValue(testStepRun.Parent.ToString());
                dObj["TestStepId"] = new DValue(testStepRun.TestStepId.ToString());
                dObj["TestStepName"] = new DValue(testStepRun.TestStepName);
            }

            value = dObj;
        }

        public override DataObject ReflectChanges(DataObject changes, ref object obj, System.Collections.Generic.Stack<AdapterAction> actions)
        {
            return changes;
        }
    }
}
