// Stand-in for the test engine's test steps and step lists.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace OpenTap
{
    /// <summary> A test plan or a step: something that holds child steps. </summary>
    public interface ITestStepParent
    {
        ITestStepParent Parent { get; }
        TestStepList ChildTestSteps { get; }
    }

    public interface ITestStep : ITestStepParent
    {
        Guid Id { get; }
        string Name { get; set; }
        bool Enabled { get; set; }
        bool IsReadOnly { get; }
        Verdict Verdict { get; }
        void Run();
    }

    public enum TestStepSearch { All = 0 }

    /// <summary> Marks a step type that takes child steps of any type. Other step types take none. </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class AllowAnyChildAttribute : Attribute { }

    public abstract class TestStep : ITestStep
    {
        [Browsable(false)]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Display("Name", Order: -100)]
        public string Name { get; set; }

        [Display("Enabled", Order: -99)]
        public bool Enabled { get; set; } = true;

        [Browsable(false)]
        public bool IsReadOnly { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Verdict Verdict { get; protected internal set; }

        [Browsable(false)]
        [XmlIgnore]
        public ITestStepParent Parent { get; internal set; }

        [Browsable(false)]
        [XmlIgnore]
        public TestStepList ChildTestSteps { get; }

        internal PlanExecution Execution;
        internal TestStepRun StepRun;

        protected TestStep()
        {
            Name = TypeData.FromType(GetType()).GetDisplayAttribute().Name;
            ChildTestSteps = new TestStepList(this);
        }

        public abstract void Run();

        /// <summary> Raises the verdict of this step to the given one if that is more severe. </summary>
        protected void UpgradeVerdict(Verdict verdict)
        {
            if (verdict > Verdict) Verdict = verdict;
        }

        /// <summary> Runs the enabled child steps during a plan run and takes on their worst verdict. </summary>
        protected void RunChildSteps()
        {
            UpgradeVerdict(Execution.RunSteps(ChildTestSteps.ToList(), StepRun.Id));
        }

        /// <summary> Hands a result table of this step's run to every result listener of the plan run. </summary>
        protected void PublishResult(ResultTable table)
        {
            table.Parent = StepRun.Id;
            Execution.Publish(StepRun.Id, table);
        }
    }

    /// <summary> The child steps of a plan or a step; adding a step to an owned list makes the owner its parent. </summary>
    public class TestStepList : Collection<ITestStep>
    {
        readonly ITestStepParent owner;

        public TestStepList() { }

        internal TestStepList(ITestStepParent owner) => this.owner = owner;

        public bool IsReadOnly { get; set; }

        void Adopt(ITestStep step, ITestStepParent parent)
        {
            if (owner != null && step is TestStep s) s.Parent = parent;
        }

        protected override void InsertItem(int index, ITestStep item)
        {
            base.InsertItem(index, item);
            Adopt(item, owner);
        }

        protected override void SetItem(int index, ITestStep item)
        {
            Adopt(this[index], null);
            base.SetItem(index, item);
            Adopt(item, owner);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            if (item.Parent == owner) Adopt(item, null);
        }

        protected override void ClearItems()
        {
            foreach (var item in this.ToList()) Adopt(item, null);
            base.ClearItems();
        }

        /// <summary> Every step below this list, depth first, parents before their children. </summary>
        public IEnumerable<ITestStep> RecursivelyGetAllTestSteps(TestStepSearch search)
        {
            foreach (var step in this)
            {
                yield return step;
                foreach (var child in step.ChildTestSteps.RecursivelyGetAllTestSteps(search))
                    yield return child;
            }
        }

        /// <summary> Whether a step of childType may be a child of parentType: any step goes under a plan, and under a step type marked AllowAnyChild. </summary>
        public static bool AllowChild(Type parentType, Type childType)
        {
            if (!typeof(ITestStep).IsAssignableFrom(childType)) return false;
            return typeof(TestPlan).IsAssignableFrom(parentType) || parentType.GetCustomAttribute<AllowAnyChildAttribute>(true) != null;
        }
    }

    public static class TestStepExtensions
    {
        /// <summary> The nearest parent of type T, or null. </summary>
        public static T GetParent<T>(this ITestStep step)
        {
            for (var parent = step.Parent; parent != null; parent = parent.Parent)
                if (parent is T t) return t;
            return default;
        }

        /// <summary> The step's name with each {member} replaced by that member's value. </summary>
        public static string GetFormattedName(this ITestStep step)
        {
            var members = TypeData.GetTypeData(step).GetMembers().ToList();
            return Regex.Replace(step.Name ?? "", @"\{([^{}]+)\}", m =>
            {
                var key = m.Groups[1].Value.Trim();
                var member = members.FirstOrDefault(x => x.GetAttribute<DisplayAttribute>()?.Name == key) ?? members.FirstOrDefault(x => x.Name == key);
                return member == null ? m.Value : StringConvertProvider.GetString(member.GetValue(step)) ?? "";
            });
        }
    }

    /// <summary> Text with macros: &lt;Date&gt; and %ENVIRONMENT% variables. </summary>
    public class MacroString
    {
        public string Text { get; set; } = "";

        public string Expand() =>
            Environment.ExpandEnvironmentVariables(Text ?? "").Replace("<Date>", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));

        public override string ToString() => Text;
    }

    public interface IEnabled
    {
        bool IsEnabled { get; }
    }

    /// <summary> A value that can be switched off. </summary>
    public class Enabled<T> : IEnabled
    {
        public bool IsEnabled { get; set; }
        public T Value { get; set; }

        public override string ToString() => IsEnabled ? $"{Value}" : "(disabled)";
    }

    /// <summary> A step setting that reads an output of another step. </summary>
    public interface IInput
    {
        ITestStep Step { get; set; }
        IMemberData Property { get; set; }
    }

    public interface IInputTypeRestriction
    {
        bool SupportsType(ITypeData type);
    }
}
