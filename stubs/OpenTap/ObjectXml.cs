// Stand-in for the test engine's XML serializer: a plain format of its own that writes an object's
// public read/write properties as elements, with a type attribute where the runtime type differs
// from the declared one. Resources of a settings list are written by name, steps by id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace OpenTap
{
    internal class ObjectXml
    {
        /// <summary> Work that needs the whole document read first (references to steps and resources). </summary>
        readonly List<Action> fixups = new List<Action>();
        internal readonly Dictionary<Guid, ITestStep> Steps = new Dictionary<Guid, ITestStep>();

        internal void RunFixups()
        {
            foreach (var fixup in fixups) fixup();
            fixups.Clear();
        }

        internal static Type FindType(string name)
        {
            var type = Type.GetType(name);
            if (type != null) return type;
            PluginManager.LoadInstallation();
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
        }

        static IEnumerable<PropertyInfo> Members(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null && p.GetSetMethod() != null
                            && p.GetCustomAttribute<XmlIgnoreAttribute>() == null)
                .GroupBy(p => p.Name).Select(g => g.First());

        internal static bool IsText(Type t) =>
            t == typeof(string) || t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(Guid) || t == typeof(TimeSpan) || t == typeof(DateTime);

        internal static string ToText(object value) => value switch
        {
            TimeSpan ts => ts.ToString("c", CultureInfo.InvariantCulture),
            DateTime dt => dt.ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        static bool IsResourceReference(Type declared) =>
            typeof(IResource).IsAssignableFrom(declared) && ComponentSettingsList.GetContainer(declared) != null;

        /// <summary> Writes the public read/write members of obj into element. </summary>
        internal static void WriteMembers(XElement element, object obj)
        {
            foreach (var prop in Members(obj.GetType()))
            {
                var value = prop.GetValue(obj);
                if (value != null) element.Add(WriteValue(prop.Name, value, prop.PropertyType));
            }
        }

        internal static XElement WriteValue(string name, object value, Type declared)
        {
            var element = new XElement(name);
            var type = value.GetType();
            if (type != declared && !(value is IMemberData) && !(IsResourceReference(declared) && value is IResource))
                element.SetAttributeValue("type", type.FullName);
            switch (value)
            {
                case IMemberData member:
                    element.Value = $"{((TypeData)member.DeclaringType).Type.FullName}|{member.Name}";
                    break;
                case ITestStep step when !typeof(IList).IsAssignableFrom(declared):
                    element.Value = step.Id.ToString();
                    break;
                case IResource resource when IsResourceReference(declared):
                    element.Value = resource.Name ?? "";
                    break;
                case IList list when !IsText(type):
                    var itemType = Helpers.ElementType(type);
                    foreach (var item in list)
                        element.Add(item == null ? new XElement("Item", new XAttribute("null", true)) : WriteValue("Item", item, itemType));
                    break;
                default:
                    if (IsText(type)) element.Value = ToText(value);
                    else WriteMembers(element, value);
                    break;
            }
            return element;
        }

        /// <summary> Sets the members of obj from the child elements of element. Unknown elements are skipped. </summary>
        internal void ReadMembers(XElement element, object obj)
        {
            var props = Members(obj.GetType()).ToDictionary(p => p.Name);
            foreach (var child in element.Elements())
            {
                if (!props.TryGetValue(child.Name.LocalName, out var prop)) continue;
                ReadValue(child, prop.PropertyType, v => prop.SetValue(obj, v), prop.GetValue(obj));
            }
        }

        /// <summary> Reads one value and hands it to set, now or, for references, once the document is read. </summary>
        internal void ReadValue(XElement element, Type declared, Action<object> set, object existing = null)
        {
            var typeName = (string)element.Attribute("type");
            var type = typeName != null ? FindType(typeName) ?? declared : declared;
            if (typeof(IMemberData).IsAssignableFrom(type))
            {
                var parts = element.Value.Split('|');
                var owner = FindType(parts[0]);
                set(owner == null ? null : TypeData.FromType(owner).GetMember(parts[1]));
            }
            else if (typeof(ITestStep).IsAssignableFrom(declared) && typeName == null)
            {
                var id = Guid.Parse(element.Value);
                fixups.Add(() => set(Steps.TryGetValue(id, out var step) ? step : null));
            }
            else if (IsResourceReference(declared) && typeName == null)
            {
                var name = element.Value;
                fixups.Add(() => set(ComponentSettingsList.GetContainer(declared).Cast<IResource>()
                    .FirstOrDefault(r => r.Name == name && declared.IsInstanceOfType(r))));
            }
            else if (IsText(type))
                set(FromText(element.Value, type));
            else if (typeof(IList).IsAssignableFrom(type))
            {
                var itemType = Helpers.ElementType(type);
                var slots = element.Elements().ToList();
                var items = new object[slots.Count];
                for (int i = 0; i < slots.Count; i++)
                {
                    int index = i;
                    if (slots[i].Attribute("null") == null)
                        ReadValue(slots[i], itemType, v => items[index] = v);
                }
                // Runs after the fixups of the items themselves.
                fixups.Add(() =>
                {
                    var list = type.IsArray ? Array.CreateInstance(itemType, items.Length) : (IList)Activator.CreateInstance(type);
                    for (int i = 0; i < items.Length; i++)
                        if (type.IsArray) list[i] = items[i]; else list.Add(items[i]);
                    set(list);
                });
            }
            else
            {
                var obj = existing != null && existing.GetType() == type ? existing : Activator.CreateInstance(type);
                ReadMembers(element, obj);
                set(obj);
            }
        }
    }

    internal static class Helpers
    {
        internal static Type ElementType(Type listType) =>
            listType.IsArray ? listType.GetElementType()
            : listType.GetInterfaces().Append(listType).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0]
              ?? typeof(object);
    }
}
