// Stand-in for the test engine's basic sweep steps: they run their child steps once per sweep
// value, setting the swept members of the child steps first.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace OpenTap.Plugins.BasicSteps
{
    /// <summary> One row of a sweep: a value for each swept member, in the order of SweepMembers. </summary>
    public class SweepParam
    {
        public object[] Values { get; set; } = Array.Empty<object>();
    }

    internal static class Sweep
    {
        /// <summary> The writable, plain-valued settings of the child steps (those of TestStep itself left out). </summary>
        internal static List<IMemberData> MembersOfChildren(ITestStep step) =>
            step.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All)
                .SelectMany(s => TypeData.GetTypeData(s).GetMembers())
                .Where(m => m.Readable && m.Writable && m.DeclaringType != TypeData.FromType(typeof(TestStep))
                            && m.TypeDescriptor is TypeData t && ObjectXml.IsText(t.Type)
                            && m.GetAttribute<BrowsableAttribute>()?.Browsable != false && m.GetAttribute<XmlIgnoreAttribute>() == null)
                .Distinct().ToList();

        /// <summary> Sets the member on every child step that has it. </summary>
        internal static void SetOnChildren(ITestStep step, IMemberData member, object value)
        {
            var type = ((TypeData)member.TypeDescriptor).Type;
            foreach (var child in step.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All))
                if (TypeData.GetTypeData(child).GetMembers().Contains(member))
                    member.SetValue(child, value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        internal static object CurrentValue(ITestStep step, IMemberData member) =>
            step.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All)
                .Where(s => TypeData.GetTypeData(s).GetMembers().Contains(member))
                .Select(member.GetValue).FirstOrDefault();
    }

    /// <summary> Runs its child steps once per row of SweepParameters. </summary>
    [Display("Sweep Loop", "Runs its child steps once for each row of values.", "Flow Control")]
    [AllowAnyChild]
    public class SweepLoop : TestStep, IMemberAnnotator
    {
        List<IMemberData> sweepMembers = new List<IMemberData>();

        /// <summary> The swept settings of the child steps. Changing them keeps each row's values of the members that stay. </summary>
        [Display("Sweep Members")]
        public List<IMemberData> SweepMembers
        {
            get => sweepMembers;
            set
            {
                var old = sweepMembers;
                sweepMembers = value ?? new List<IMemberData>();
                foreach (var row in SweepParameters)
                    row.Values = sweepMembers.Select(m => old.IndexOf(m) is int i && i >= 0 && i < row.Values.Length ? row.Values[i] : Sweep.CurrentValue(this, m)).ToArray();
            }
        }

        [Display("Sweep Parameters")]
        public List<SweepParam> SweepParameters { get; set; } = new List<SweepParam>();

        public override void Run()
        {
            foreach (var row in SweepParameters)
            {
                for (int i = 0; i < SweepMembers.Count && i < row.Values.Length; i++)
                    Sweep.SetOnChildren(this, SweepMembers[i], row.Values[i]);
                RunChildSteps();
            }
        }

        void IMemberAnnotator.Annotate(AnnotationCollection member, MemberValueAnnotation value)
        {
            if (value.Member.Name == nameof(SweepMembers))
                member.Add(new MemberSelection(this, value));
            else if (value.Member.Name == nameof(SweepParameters))
                member.Add(new Rows(this));
        }

        /// <summary> Choose the swept members among those of the child steps. </summary>
        class MemberSelection : IMultiSelect, IAvailableValuesAnnotation
        {
            readonly SweepLoop loop;
            readonly MemberValueAnnotation value;

            public MemberSelection(SweepLoop loop, MemberValueAnnotation value)
            {
                this.loop = loop;
                this.value = value;
            }

            public IEnumerable AvailableValues => Sweep.MembersOfChildren(loop);

            public IEnumerable Selected
            {
                get => (IEnumerable)value.Value;
                set => this.value.Value = value.Cast<IMemberData>().ToList();
            }
        }

        /// <summary> The rows of the sweep, each with a column per swept member. </summary>
        class Rows : ICollectionAnnotation, IAnnotationSync
        {
            readonly SweepLoop loop;
            List<AnnotationCollection> rows;
            readonly Dictionary<AnnotationCollection, SweepParam> parameters = new Dictionary<AnnotationCollection, SweepParam>();
            bool changed;

            public Rows(SweepLoop loop)
            {
                this.loop = loop;
                Read();
            }

            AnnotationCollection Row(SweepParam parameter)
            {
                var row = new AnnotationCollection();
                row.Add(new ObjectValue { Value = parameter });
                row.Add(new MembersAnnotation(loop.SweepMembers.Select(m => Column(parameter, m)).ToList()));
                parameters[row] = parameter;
                return row;
            }

            AnnotationCollection Column(SweepParam parameter, IMemberData member)
            {
                var column = new AnnotationCollection();
                var cell = new Cell(loop, parameter, member);
                column.Add(cell);
                column.Add(member.GetAttribute<DisplayAttribute>() ?? new DisplayAttribute(member.Name));
                column.Add(new StringValue(cell, member.TypeDescriptor));
                return column;
            }

            public IEnumerable<AnnotationCollection> AnnotatedElements
            {
                get => rows;
                set
                {
                    rows = value.ToList();
                    changed = true;
                }
            }

            public AnnotationCollection NewElement() =>
                Row(new SweepParam { Values = loop.SweepMembers.Select(m => Sweep.CurrentValue(loop, m)).ToArray() });

            public void Read()
            {
                rows = loop.SweepParameters.Select(Row).ToList();
                changed = false;
            }

            public void Write()
            {
                rows.ForEach(r => r.Write());
                if (changed) loop.SweepParameters = rows.Select(r => parameters[r]).ToList();
                changed = false;
            }
        }

        /// <summary> The value of one swept member in one row. </summary>
        class Cell : IMemberAnnotation, IObjectValueAnnotation, IAccessAnnotation, IAnnotationSync
        {
            readonly SweepLoop loop;
            readonly SweepParam parameter;
            object value;
            bool changed;

            public Cell(SweepLoop loop, SweepParam parameter, IMemberData member)
            {
                this.loop = loop;
                this.parameter = parameter;
                Member = member;
                Read();
            }

            public IMemberData Member { get; }
            public bool IsReadOnly => false;

            public object Value
            {
                get => value;
                set
                {
                    this.value = value;
                    changed = true;
                }
            }

            int Index => loop.SweepMembers.IndexOf(Member);

            public void Read()
            {
                value = Index >= 0 && Index < parameter.Values.Length ? parameter.Values[Index] : null;
                changed = false;
            }

            public void Write()
            {
                if (changed && Index >= 0 && Index < parameter.Values.Length) parameter.Values[Index] = value;
                changed = false;
            }
        }
    }

    /// <summary> Runs its child steps once per value from SweepStart to SweepStop in SweepPoints steps, set on the chosen numeric settings. </summary>
    [Display("Sweep Range", "Runs its child steps for evenly spaced values of numeric settings.", "Flow Control")]
    [AllowAnyChild]
    public class SweepLoopRange : TestStep
    {
        [Display("Start")]
        public double SweepStart { get; set; } = 1;

        [Display("Stop")]
        public double SweepStop { get; set; } = 10;

        [Display("Points")]
        public int SweepPoints { get; set; } = 10;

        [Display("Sweep Properties")]
        public List<IMemberData> SweepProperties { get; set; } = new List<IMemberData>();

        public override void Run()
        {
            for (int i = 0; i < SweepPoints; i++)
            {
                // Spaces the values evenly from start to stop, both included: Start 1, Stop 10,
                // Points 10 gives 1, 2, …, 10, and Points 1 gives only Start. This stub has only
                // this linear spacing, while OpenTap's Sweep Range can also space values
                // exponentially.
                var value = SweepPoints == 1 ? SweepStart : SweepStart + (SweepStop - SweepStart) * i / (SweepPoints - 1);
                foreach (var member in SweepProperties)
                    Sweep.SetOnChildren(this, member, value);
                RunChildSteps();
            }
        }
    }
}
