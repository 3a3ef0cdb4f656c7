// Stand-in for the test engine's command-line action surface; the `tap` host runs these.
using System;
using System.Threading;

namespace OpenTap.Cli
{
    /// <summary> A command of the `tap` host, found by its Display group and name. </summary>
    public interface ICliAction
    {
        int Execute(CancellationToken cancellationToken);
    }

    /// <summary> Sets the property from `--name value` (or `--name` alone for a bool). </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineArgumentAttribute : Attribute
    {
        public string Name { get; }
        public string Description { get; set; }
        public string ShortName { get; set; }
        public bool Visible { get; set; } = true;

        public CommandLineArgumentAttribute(string name) => Name = name;
    }

    /// <summary> Sets the property from the next value given without a name. </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class UnnamedCommandLineArgumentAttribute : Attribute
    {
        public string Name { get; }
        public UnnamedCommandLineArgumentAttribute(string name) => Name = name;
    }
}
