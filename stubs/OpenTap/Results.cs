// Stand-in for the test engine's runs, verdicts, result tables and result listeners.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenTap
{
    /// <summary> Verdicts in order of severity. </summary>
    public enum Verdict { NotSet, Pass, Inconclusive, Fail, Aborted, Error }

    /// <summary> A named value that describes a run. </summary>
    public class ResultParameter
    {
        public string Group { get; }
        public string Name { get; }
        public object Value { get; }
        public string MacroName { get; }
        public int ParentLevel { get; }

        public ResultParameter(string group, string name, object value, string macroName = null, int parentLevel = 0)
        {
            Group = group;
            Name = name;
            // Only plain values travel; anything else is kept as its text.
            Value = value is IConvertible || value == null ? value : value.ToString();
            MacroName = macroName;
            ParentLevel = parentLevel;
        }
    }

    /// <summary> What a plan run and a step run have in common. </summary>
    public abstract class TestRun
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Verdict Verdict { get; internal set; }
        public TimeSpan Duration { get; internal set; }
        public IEnumerable<ResultParameter> Parameters { get; protected set; }
    }

    public class TestPlanRun : TestRun
    {
        public bool FailedToStart { get; internal set; }

        internal TestPlanRun(TestPlan plan, IEnumerable<ResultParameter> metaData)
        {
            Parameters = new[] { new ResultParameter("TestPlan", "TestPlanName", plan.Name) }
                .Concat(metaData ?? Enumerable.Empty<ResultParameter>()).ToList();
        }
    }

    public class TestStepRun : TestRun
    {
        /// <summary> The id of the run this step runs in (a step run or the plan run). </summary>
        public Guid Parent { get; }
        public Guid TestStepId { get; }
        public string TestStepName { get; }

        internal TestStepRun(ITestStep step, Guid parent)
        {
            Parent = parent;
            TestStepId = step.Id;
            TestStepName = step.Name;
            Parameters = TypeData.GetTypeData(step).GetMembers()
                .Where(m => m.Readable && m.Writable && m.TypeDescriptor is TypeData t && (t.Type.IsPrimitive || t.Type.IsEnum || t.Type == typeof(string) || t.Type == typeof(decimal)))
                .Select(m => new ResultParameter("Step", m.Name, m.GetValue(step)))
                .ToList();
        }
    }

    public class ResultColumn
    {
        public string Name { get; }
        public Array Data { get; }
        public string ObjectType => Data.GetType().GetElementType().Name;
        public TypeCode TypeCode => Type.GetTypeCode(Data.GetType().GetElementType());

        public ResultColumn(string name, Array data)
        {
            Name = name;
            Data = data;
        }
    }

    public class ResultTable
    {
        public string Name { get; }
        public ResultColumn[] Columns { get; }
        public int Rows => Columns.Length == 0 ? 0 : Columns.Max(c => c.Data.Length);
        /// <summary> The id of the step run that published the table. </summary>
        public Guid? Parent { get; internal set; }

        public ResultTable(string name, ResultColumn[] columns)
        {
            Name = name;
            Columns = columns;
        }
    }

    /// <summary> Receives the events of plan runs. </summary>
    public interface IResultListener
    {
        void OnTestPlanRunStart(TestPlanRun planRun);
        void OnTestStepRunStart(TestStepRun stepRun);
        void OnResultPublished(Guid stepRunId, ResultTable result);
        void OnTestStepRunCompleted(TestStepRun stepRun);
        void OnTestPlanRunCompleted(TestPlanRun planRun, Stream logStream);
    }

    public abstract class ResultListener : IResultListener
    {
        public string Name { get; set; }

        protected ResultListener() => Name = TypeData.FromType(GetType()).GetDisplayAttribute().Name;

        public virtual void OnTestPlanRunStart(TestPlanRun planRun) { }
        public virtual void OnTestStepRunStart(TestStepRun stepRun) { }
        public virtual void OnResultPublished(Guid stepRunId, ResultTable result) { }
        public virtual void OnTestStepRunCompleted(TestStepRun stepRun) { }
        public virtual void OnTestPlanRunCompleted(TestPlanRun planRun, Stream logStream) { }
    }

    /// <summary> The back end that answers user-input requests, such as a user interface. </summary>
    public interface IUserInputInterface
    {
        void RequestUserInput(object dataObject, TimeSpan timeout, bool modal);
    }

    public static class UserInput
    {
        static IUserInputInterface current;

        public static void SetInterface(IUserInputInterface userInputInterface) => current = userInputInterface;

        /// <summary> Asks the user to fill in dataObject; without a back end the object is left as it is. </summary>
        public static void Request(object dataObject, TimeSpan timeout, bool modal = false) =>
            current?.RequestUserInput(dataObject, timeout, modal);
    }
}
