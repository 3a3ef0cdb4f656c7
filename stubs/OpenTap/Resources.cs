// Stand-in for the test engine's resources: instruments and DUTs with their ports and via points.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace OpenTap
{
    public interface IResource
    {
        string Name { get; set; }
        bool IsConnected { get; }
    }

    public interface IInstrument : IResource { }

    public interface IDut : IResource { }

    public abstract class Resource : IResource
    {
        [Display("Name", Order: -1)]
        public string Name { get; set; }

        [XmlIgnore]
        public bool IsConnected { get; protected set; }

        protected Resource() => Name = TypeData.FromType(GetType()).GetDisplayAttribute().Name;

        public override string ToString() => Name;
    }

    public abstract class Instrument : Resource, IInstrument { }

    public abstract class Dut : Resource, IDut { }

    /// <summary> A connection between ports of resources. </summary>
    public abstract class Connection : Resource { }

    /// <summary> A port that a resource declares as a read-only property. </summary>
    public class Port
    {
        public string Name { get; }
        public IResource Device { get; }

        public Port(IResource device, string name)
        {
            Device = device;
            Name = name;
        }

        public override string ToString() => $"{Device?.Name}.{Name}";
    }

    /// <summary> A switch position that a resource declares as a read-only property. </summary>
    public class ViaPoint
    {
        public string Name { get; }
        public IResource Device { get; }
        public bool IsActive { get; set; }

        public ViaPoint(IResource device, string name)
        {
            Device = device;
            Name = name;
        }

        public override string ToString() => $"{Device?.Name}.{Name}";
    }

    public static class ResourceExtensions
    {
        /// <summary> The values of the resource's read-only properties of type T, such as its ports. </summary>
        public static IEnumerable<T> GetConstProperties<T>(this IResource resource) =>
            resource.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => typeof(T).IsAssignableFrom(p.PropertyType) && p.GetSetMethod() == null && p.GetIndexParameters().Length == 0)
                .Select(p => p.GetValue(resource)).OfType<T>();
    }
}

namespace OpenTap.RfConnection
{
    /// <summary> The loss of a cable at one frequency. </summary>
    public class CableLossPoint
    {
        [Unit("Hz", true)]
        public double Frequency { get; set; }

        [Unit("dB")]
        public double Loss { get; set; }
    }
}
