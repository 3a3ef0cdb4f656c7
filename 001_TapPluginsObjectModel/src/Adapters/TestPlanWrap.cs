/*
 * Maps a TestPlan, held in a TestPlanWrapper, to and from a DObject tree. Reflect writes a few
 * fixed plan members, then one DObject per child step, each reflected as a TestStepWrapper through
 * AdapterEngine. ReflectChanges walks the incoming "ChildTestSteps" arrays recursively. An entry
 * with TypeName and no Id creates a step from an installed plugin type, and an entry with an Id
 * reuses or moves an existing step found anywhere in the plan. Enabled and Name are copied, steps
 * not listed are removed, and each change sets Utilities.TestPlanChanged in the actions. The
 * result is the plan reflected again.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// Custom object adapter for a TestPlan
    /// </summary>
    internal class TestPlanWrapAdapter : TapObjectAdapter
    {
        public static readonly TraceSource RestLog = Log.CreateSource(Helpers.StandardLogSourceName);
        
        /// <summary>
        /// Built when the adapter is constructed: installed step types keyed by each type's
        /// ToString text, which CreateNewStep matches against an incoming TypeName.
        /// </summary>
        ILookup<string, Type> _installedTestSteps =
            PluginManager.GetPlugins<ITestStep>().ToLookup(t => t.ToString());

        #region Object Model
        /// <summary>
        /// Converts a custom plan wrapper back into Json
        /// </summary>
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            var plan = (obj as TestPlanWrapper).TestPlan;
            // Called without the actions stack, so only the fixed plan members IsRunning and
            // Aborted are added here.
            AddHardcodedProperties(ref value, plan);

            DArray arr = new DArray();
            foreach (var step in plan.ChildTestSteps)
            {
                DataObject o = new DObject();
                var wrap = new TestStepWrapper(step);
                AdapterEngine.Reflect(ref o, wrap, actions);
                arr.Add(o);
            }
            (value as DObject)["ChildTestSteps"] = arr;
        }

        /// <summary>
        /// Adds properties which are hardcoded (no custom adapters for these properties)
        /// </summary>
        /// <param name="plan"></param>
        /// <param name="obj"></param>
        public static void AddHardcodedProperties(ref DataObject plan, object obj, Stack<AdapterAction> actions = null)
        {
            // Fixed members are matched by member name: planVars when obj is a TestPlan, stepVars
            // when obj is a step.
            var planVars = new List<string> { "IsRunning", "Aborted"};
            var stepVars = new List<string> { "IsReadOnly", "Id", "Name", "Enabled", "Verdict"};
            var dplan = plan as DObject;

            // Test Plan wrapper adapter might contain extra properties to reflect.
            var extraProps = new List<string>();
            if (actions != null)
            {
                // ShowProperties of the top-most TestPlanWrapAdapter action on the stack name
                // extra members by display name.
                if (actions.Any(s => s.Adapter is TestPlanWrapAdapter))
                {
                    extraProps = (actions.Where(s => s.Adapter is TestPlanWrapAdapter).First().Object as TestPlanWrapper).ShowProperties;
                }
            }

            foreach (var memberInfo in TypeData.GetTypeData(obj).GetMembers())
            {
                // A member listed by display name gets a full reflection with actions, stored
                // under its display name. A fixed member gets only its plain value, reflected
                // without actions and stored under its member name.
                if (extraProps.Contains(memberInfo.GetDisplayAttribute().Name))
                {
                    DataObject dProp = new DObject();

                    AdapterEngine.Reflect(ref dProp, memberInfo, obj, actions);
                    dplan.Add(new DProperty(memberInfo.GetDisplayAttribute().Name, dProp));
                }
                else if((obj is TestPlan && planVars.Contains(memberInfo.Name)) 
                        || (obj is ITestStep && stepVars.Contains(memberInfo.Name)))
                {
                    DataObject dProp = new DValue("");
                    AdapterEngine.Reflect(ref dProp, memberInfo.GetValue(obj));
                    dplan.Add(new DProperty(memberInfo.Name, dProp));
                }
            }
            plan = dplan;
        }

        /// <summary>
        /// Converts a plan in Json format back into a custom TestPlan format
        /// </summary>
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            var testPlan = (obj as TestPlanWrapper).TestPlan;
            var dplan = changes as DObject;
            if (testPlan == null)
                return changes;

            // A flat list of every step at all depths, taken before any change. New steps are
            // appended to it so later entries can refer to them.
            var allSteps = testPlan.Steps.RecursivelyGetAllTestSteps(TestStepSearch.All).ToList();
            DataObject result = new DObject();
            //Reflect back from Json to TestPlan
            ReflectChanges(testPlan, dplan, allSteps, actions);
            // Reflected with an empty ShowProperties list.
            Reflect(ref result, new TestPlanWrapper(new string[0], testPlan), actions);
            obj = new TestPlanWrapper(new string[0],testPlan); //This line clears a flag that hides the obj from other adapters. Dont change!
            return result;
        }

        /// <summary>
        /// Only "ChildTestSteps" is read; other plan-level keys are ignored.
        /// </summary>
        private void ReflectChanges(TestPlan testPlan, DObject dPlan, IList<ITestStep> testSteps, Stack<AdapterAction> actions)
        {
            if (dPlan.ContainsKey("ChildTestSteps"))
            {
                var dSteps = (DArray)dPlan["ChildTestSteps"];
                ReflectChildStepsChanges(testPlan.ChildTestSteps, dSteps, testSteps, actions);
            }
        }

        /// <summary>
        /// keeplist collects the steps named at this level. index counts only accepted entries, so
        /// for [A, unknown Id, B], A goes to 0 and B to 1.
        /// </summary>
        private void ReflectChildStepsChanges(IList<ITestStep> childTestSteps, DArray dChildTestSteps, IList<ITestStep> allSteps, Stack<AdapterAction> actions)
        {
            var keeplist = new TestStepList();
            var index = 0;
            foreach (var dstep in dChildTestSteps)
            {
                ITestStep actualStep = null;

                if ((dstep as DObject).ContainsKey("TypeName") && !(dstep as DObject).ContainsKey("Id"))
                {
                    string typeName  = (((dstep as DObject)["TypeName"]) as DValue).Value.ToString();
                    // A new step's name is made unique against all known steps plus those already
                    // kept at this level. TestPlanChanged is set even when no type matches.
                    actualStep = CreateNewStep(typeName, allSteps.Union(keeplist).ToList());
                    if (actualStep != null)
                        allSteps.Add(actualStep);
                    Utilities.SetOption(actions, Utilities.TestPlanChanged, "");
                }
                else if((dstep as DObject).ContainsKey("Id"))
                {
                    if (((dstep as DObject)["Id"]) is DValue idValue)
                    {
                        // Steps are matched by comparing Id strings.
                        actualStep = allSteps.FirstOrDefault(s => s.Id.ToString() == idValue.Value.ToString());
                        if (actualStep == null)
                        {
                            RestLog.Warning($"Not able to find TestStep with ID '{idValue.Value}' in TestPlan");
                            continue;
                        }

                        if (!childTestSteps.Contains(actualStep))
                        {
                            // A step that came from another parent is taken out of its old list
                            // before it is inserted here; one that an earlier parent already let
                            // go has no parent left.
                            MoveStep(actualStep.Parent?.ChildTestSteps, childTestSteps, actualStep, index, actions);
                        }
                    }
                }
                if (actualStep != null)
                {
                    // Enabled and Name are applied before the step is placed.
                    ChangeProperties(ref actualStep, (dstep as DObject), actions);

                    keeplist.Add(actualStep);
                    // A newly created step is inserted at index. A step already at index makes
                    // MoveStep return early.
                    MoveStep(childTestSteps, childTestSteps, actualStep, index, actions);
                    if ((dstep as DObject).ContainsKey("ChildTestSteps"))
                    {
                        // Recursion shares allSteps, so a child can be pulled in from any depth.
                        ReflectChildStepsChanges(actualStep.ChildTestSteps, ((DArray)((dstep as DObject))["ChildTestSteps"]), allSteps, actions);
                    }

                    index++;
                }
            }
            // ToList takes a copy so the list can be modified while the leftover steps are
            // removed.
            foreach (var step in childTestSteps.Where(s => !keeplist.Contains(s)).ToList())
            {
                childTestSteps.Remove(step);
            }
        }

        /// <summary>
        /// If src holds the step, it is removed first. For a move within one list the target shifts
        /// down by one: with [A,B,C] and A moved to 2, A is removed to leave [B,C], idx becomes 1,
        /// and the result is [B,A,C]. If the step is already at idx in dst, nothing happens and no
        /// flag is set.
        /// </summary>
        public static void MoveStep(IList<ITestStep> src, IList<ITestStep> dst, ITestStep step, int idx, Stack<AdapterAction> actions)
        {
            if (src != null && src.Contains(step))
            {
                int i = src.IndexOf(step);
                if (dst.Contains(step) && idx == i)
                    return;
                src.RemoveAt(i);
                if (src == dst && i < idx)
                    idx -= 1;
            }
            
            dst.Insert(idx, step);
            Utilities.SetOption(actions, Utilities.TestPlanChanged, "");
        }

        /// <summary>
        /// Only Enabled and Name are applied. An Enabled value that does not parse as bool is
        /// ignored, and the flag is set only when a value actually differs.
        /// </summary>
        private void ChangeProperties(ref ITestStep actualStep, DObject step, Stack<AdapterAction> actions)
        {
            if (step.ContainsKey("Enabled"))
            {
                bool isEnabled;
                if (bool.TryParse(((DValue)step["Enabled"]).Value.ToString(), out isEnabled))
                    if (!actualStep.Enabled.Equals(isEnabled))
                    {
                        actualStep.Enabled = isEnabled;
                        Utilities.SetOption(actions, Utilities.TestPlanChanged, "");
                    }
            }
            if (step.ContainsKey("Name"))
            {
                string name = ((DValue)step["Name"]).Value.ToString();
                if (!actualStep.Name.Equals(name))
                {
                    actualStep.Name = name;
                    Utilities.SetOption(actions, Utilities.TestPlanChanged, "");
                }
            }
        }

        private ITestStep CreateNewStep(string typeName, List<ITestStep> steps)
        {
            // The first type registered under that name is used; an unknown name is logged and
            // yields null.
            Type type = _installedTestSteps[typeName].FirstOrDefault();

            if (type == null)
            {
                RestLog.Warning($"Not able to create TestStep type: {typeName} (Missing a plugin?)");
                return null;
            }

            RestLog.Debug($"New TestStep created of type: {typeName}");
            // The step is created through the type's parameterless constructor.
            ITestStep actualStep = (ITestStep) Activator.CreateInstance(type);

            EnsureUniqueName(steps, actualStep);

            return actualStep;
        }

        private void TransferExternalParameters(TestPlan testPlan, TestPlan newPlan)
        {
            // For each step of newPlan and each property of each old external parameter, an entry
            // that the old plan holds for that step and property is added to newPlan under the
            // same name.
            var newAllSteps = newPlan.Steps.RecursivelyGetAllTestSteps(TestStepSearch.All).ToList();
            foreach (ITestStep newTestStep in newAllSteps)
            {
                foreach (ExternalParameter extParam in testPlan.ExternalParameters.Entries)
                {
                    foreach (var param in extParam.PropertyInfos)
                    {
                        ExternalParameter entry = testPlan.ExternalParameters.Find(newTestStep, param);
                        if (entry != null)
                        {
                            newPlan.ExternalParameters.Add(newTestStep, param, entry.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ensures that newStep has a unique name in the flattened hierarchy
        /// </summary>
        /// <param name="allTestSteps">The flattened hierarchy</param>
        /// <param name="newStep">The test step to consider</param>
        private void EnsureUniqueName(List<ITestStep> allTestSteps, ITestStep newStep)
        {
            // Names come from the steps and all their descendants. With "Delay" and "Delay (1)"
            // present, a new "Delay" tries "Delay (1)", then "Delay (2)", and keeps it. The loop
            // stops early if newStep already holds the name.
            ILookup<string, ITestStep> nameLookup = Utilities.FlattenHeirarchy(allTestSteps, step => step.ChildTestSteps).ToLookup(x => x.Name, x => x);
            string originalName = newStep.Name;
            int nameCount = 0;
            while (nameLookup.Contains(originalName))
            {
                if (nameLookup[originalName].Contains(newStep))
                    break;

                if (nameLookup[originalName].Count(x => x != newStep) > 0)
                    nameCount++;

                originalName = string.Format("{0} ({1})", newStep.Name, nameCount);
            }
            newStep.Name = originalName;
        }
     
        #endregion
    }
    

    /// <summary>
    /// Pairs a plan with ShowProperties, the display names of extra members to reflect. The
    /// constructor copies the array into a list.
    /// </summary>
    public class TestPlanWrapper
    {
        public List<string> ShowProperties;
        public TestPlan TestPlan;

        public TestPlanWrapper(string[] properties, TestPlan testPlan)
        {
            TestPlan = testPlan;
            ShowProperties = properties.ToList();
        }
    }

}
