// Stand-in for the test engine's attributes that the plug-ins read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenTap
{
    [AttributeUsage(AttributeTargets.All)]
    public class DisplayAttribute : Attribute
    {
        public string Name { get; }
        public string Description { get; }
        public string[] Group { get; }
        public double Order { get; }
        public bool Collapsed { get; }

        public DisplayAttribute(string Name, string Description = null, string Group = null, double Order = 0, bool Collapsed = false, string[] Groups = null)
        {
            this.Name = Name;
            this.Description = Description;
            this.Group = Groups ?? (Group == null ? Array.Empty<string>() : new[] { Group });
            this.Order = Order;
            this.Collapsed = Collapsed;
        }

        /// <summary> The groups and the name joined by " \ ". </summary>
        public string GetFullName() => string.Join(" \\ ", Group.Append(Name));
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class UnitAttribute : Attribute
    {
        public string Unit { get; }
        public bool UseEngineeringPrefix { get; }
        public string StringFormat { get; }
        public bool UseRanges { get; }
        public double PreScaling { get; }

        public UnitAttribute(string Unit, bool UseEngineeringPrefix = false, string StringFormat = "", bool UseRanges = true, double PreScaling = 1.0)
        {
            this.Unit = Unit;
            this.UseEngineeringPrefix = UseEngineeringPrefix;
            this.StringFormat = StringFormat;
            this.UseRanges = UseRanges;
            this.PreScaling = PreScaling;
        }
    }

    /// <summary> Enables a member only while the named member of the same object has one of the given values (or is true). </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class EnabledIfAttribute : Attribute
    {
        public string PropertyName { get; }
        public object[] PropertyValues { get; }
        public bool HideIfDisabled { get; set; }

        public EnabledIfAttribute(string propertyName, params object[] propertyValues)
        {
            PropertyName = propertyName;
            PropertyValues = propertyValues ?? Array.Empty<object>();
        }

        public static bool IsEnabled(IMemberData member, object instance)
        {
            foreach (var attr in member.Attributes.OfType<EnabledIfAttribute>())
            {
                var other = TypeData.GetTypeData(instance).GetMember(attr.PropertyName);
                if (other == null) continue;
                var value = other.GetValue(instance);
                bool enabled = attr.PropertyValues.Length == 0
                    ? value is bool b ? b : value != null
                    : attr.PropertyValues.Any(v => Equals(v, value) || v?.ToString() == value?.ToString());
                if (!enabled) return false;
            }
            return true;
        }
    }

    /// <summary> The member's value is chosen from the list held by the named property. </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class AvailableValuesAttribute : Attribute
    {
        public string PropertyName { get; }
        public AvailableValuesAttribute(string propertyName) => PropertyName = propertyName;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DeviceAddressAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class SettingsGroupAttribute : Attribute
    {
        public string GroupName { get; }
        public bool Profile { get; }

        public SettingsGroupAttribute(string groupName, bool profile = true)
        {
            GroupName = groupName;
            Profile = profile;
        }
    }

    /// <summary> Marks the member of a user-input object that holds the answer. </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SubmitAttribute : Attribute { }

    /// <summary> Marks a step property as an output that inputs of other steps can read. </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : Attribute { }

    /// <summary> The member selects a step of the plan. </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class StepSelectorAttribute : Attribute
    {
        public enum FilterTypes { All = 0, AllExcludingSelf = 1, Children = 2, Sibling = 3 }

        public FilterTypes Filter { get; }
        public StepSelectorAttribute(FilterTypes filter = FilterTypes.All) => Filter = filter;
    }

    /// <summary> Finds device addresses for members marked with DeviceAddressAttribute. </summary>
    public interface IDeviceDiscovery
    {
        bool CanDetect(DeviceAddressAttribute address);
        IEnumerable<string> DetectDeviceAddresses(DeviceAddressAttribute address);
    }

    /// <summary> An object that reports an error text per property. </summary>
    public interface IValidatingObject
    {
        string this[string propertyName] { get; }
    }
}
