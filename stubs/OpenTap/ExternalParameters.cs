// Stand-in for the test engine's external parameters: step settings shared under one name.
using System.Collections.Generic;
using System.Linq;

namespace OpenTap
{
    public class ExternalParameter
    {
        internal readonly List<(ITestStep Step, IMemberData Member)> Links = new List<(ITestStep, IMemberData)>();

        public string Name { get; }

        internal ExternalParameter(string name) => Name = name;

        /// <summary> The value of the first linked setting; setting it sets every linked setting. </summary>
        public object Value
        {
            get => Links.Count == 0 ? null : Links[0].Member.GetValue(Links[0].Step);
            set
            {
                foreach (var (step, member) in Links) member.SetValue(step, value);
            }
        }

        public IEnumerable<KeyValuePair<ITestStep, IEnumerable<IMemberData>>> Properties =>
            Links.GroupBy(l => l.Step).Select(g => new KeyValuePair<ITestStep, IEnumerable<IMemberData>>(g.Key, g.Select(l => l.Member).ToList())).ToList();

        public IEnumerable<IMemberData> PropertyInfos => Links.Select(l => l.Member).Distinct().ToList();

        /// <summary> The linked settings of one step, or null when it has none. </summary>
        public IEnumerable<IMemberData> GetProperties(ITestStep step)
        {
            var members = Links.Where(l => l.Step == step).Select(l => l.Member).ToList();
            return members.Count == 0 ? null : members;
        }
    }

    public class ExternalParameters
    {
        readonly TestPlan plan;
        readonly List<ExternalParameter> entries = new List<ExternalParameter>();

        internal ExternalParameters(TestPlan plan) => this.plan = plan;

        public IEnumerable<ExternalParameter> Entries => entries.ToList();

        public ExternalParameter Get(string name) => entries.FirstOrDefault(e => e.Name == name);

        /// <summary> Links a step setting to the parameter of that name (by default the setting's display name), moving it from any other. </summary>
        public ExternalParameter Add(ITestStep step, IMemberData property, string name)
        {
            name ??= property.GetAttribute<DisplayAttribute>()?.Name ?? property.Name;
            var old = Find(step, property);
            if (old != null && old.Name == name) return old;
            old?.Links.RemoveAll(l => l.Step == step && l.Member == property);
            var parameter = Get(name);
            if (parameter == null) entries.Add(parameter = new ExternalParameter(name));
            parameter.Links.Add((step, property));
            return parameter;
        }

        /// <summary> Unlinks one step setting, from the named parameter or, with a null name, from any. </summary>
        public void Remove(ITestStep step, IMemberData property, string name)
        {
            foreach (var entry in entries.Where(e => name == null || e.Name == name))
                entry.Links.RemoveAll(l => l.Step == step && l.Member == property);
        }

        /// <summary> Drops links to steps no longer in the plan, then parameters with no links left. </summary>
        public void Clean()
        {
            var steps = new HashSet<ITestStep>(plan.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All));
            foreach (var entry in entries) entry.Links.RemoveAll(l => !steps.Contains(l.Step));
            entries.RemoveAll(e => e.Links.Count == 0);
        }

        /// <summary> The parameter a step setting is linked to, or null. </summary>
        public ExternalParameter Find(ITestStep step, IMemberData property) =>
            entries.FirstOrDefault(e => e.Links.Any(l => l.Step == step && l.Member == property));
    }
}
