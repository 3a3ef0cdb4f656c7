// Stand-in for the test engine's component settings: one current instance per settings type, kept
// as XML in SettingsDirectoryRoot/<group>/<profile>/, and the resource lists (instruments, DUTs,
// result listeners).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace OpenTap
{
    /// <summary> Marks a settings type; every settings plug-in implements it. </summary>
    public interface IComponentSettings { }

    public abstract class ComponentSettings : IComponentSettings
    {
        static readonly TraceSource log = Log.CreateSource("Settings");
        static readonly Dictionary<Type, ComponentSettings> current = new Dictionary<Type, ComponentSettings>();
        static readonly ConcurrentDictionary<string, string> profiles = new ConcurrentDictionary<string, string>();

        public static string SettingsDirectoryRoot { get; } =
            Path.Combine(Path.GetDirectoryName(typeof(ComponentSettings).Assembly.Location), "Settings");

        static string GroupOf(Type type) => type.GetCustomAttribute<SettingsGroupAttribute>(true)?.GroupName ?? "Settings";

        public string GroupName => GroupOf(GetType());

        /// <summary> The folder of the group's current profile, or with isProfile false the folder of all its profiles. </summary>
        public static string GetSettingsDirectory(string groupName, bool isProfile = true)
        {
            var groupDir = Path.Combine(SettingsDirectoryRoot, groupName);
            return isProfile ? Path.Combine(groupDir, profiles.GetOrAdd(groupName, "Default")) : groupDir;
        }

        public static void EnsureSettingsDirectoryExists(string groupName) =>
            Directory.CreateDirectory(GetSettingsDirectory(groupName));

        /// <summary> Switches the group to a profile, given by name or by its folder, and reloads its settings from there. </summary>
        public static void SetSettingsProfile(string groupName, string profile)
        {
            profiles[groupName] = Path.GetFileName(profile.TrimEnd('/', '\\'));
            EnsureSettingsDirectoryExists(groupName);
            lock (current)
                foreach (var type in current.Keys.Where(t => GroupOf(t) == groupName).ToList())
                    current.Remove(type);
        }

        /// <summary>
        /// Files are named after the type's full name, as in OpenTap.InstrumentSettings.xml,
        /// whereas OpenTap names its own settings files like Instruments.xml. So a file written by
        /// one is not found by the other.
        /// </summary>
        static string FileOf(Type type) => Path.Combine(GetSettingsDirectory(GroupOf(type)), type.FullName + ".xml");

        /// <summary> The current instance of a settings type, read from its file when there is one; null for types that are not settings. </summary>
        public static ComponentSettings GetCurrent(Type settingsType)
        {
            if (!typeof(ComponentSettings).IsAssignableFrom(settingsType) || settingsType.IsAbstract || settingsType.ContainsGenericParameters)
                return null;
            lock (current)
            {
                if (current.TryGetValue(settingsType, out var settings)) return settings;
                try { settings = (ComponentSettings)Activator.CreateInstance(settingsType); }
                catch (Exception) { return null; }
                current[settingsType] = settings;
                var file = FileOf(settingsType);
                if (File.Exists(file))
                {
                    try { settings.Read(XDocument.Load(file).Root); }
                    catch (Exception e) { log.Error("Could not read settings file '{0}': {1}", file, e.Message); }
                }
                return settings;
            }
        }

        void Read(XElement root)
        {
            var reader = new ObjectXml();
            reader.ReadMembers(root, this);
            if (this is IList list)
            {
                list.Clear();
                var itemType = Helpers.ElementType(GetType());
                foreach (var item in root.Elements("Item"))
                    reader.ReadValue(item, itemType, v => { if (v != null) list.Add(v); });
            }
            reader.RunFixups();
        }

        /// <summary> Writes these settings to the group's current profile. </summary>
        public void Save()
        {
            EnsureSettingsDirectoryExists(GroupName);
            var root = new XElement("Settings", new XAttribute("type", GetType().FullName));
            ObjectXml.WriteMembers(root, this);
            if (this is IList list)
                foreach (var item in list)
                {
                    var element = new XElement("Item", new XAttribute("type", item.GetType().FullName));
                    ObjectXml.WriteMembers(element, item);
                    root.Add(element);
                }
            root.Save(FileOf(GetType()));
        }
    }

    public abstract class ComponentSettings<T> : ComponentSettings where T : ComponentSettings
    {
        public static T Current => (T)GetCurrent(typeof(T));
    }

    public static class ComponentSettingsList
    {
        static readonly ConcurrentDictionary<Type, Type> containers = new ConcurrentDictionary<Type, Type>();

        static Type ElementTypeOf(Type listType)
        {
            for (var t = listType; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ComponentSettingsList<,>))
                    return t.GetGenericArguments()[1];
            return null;
        }

        /// <summary> The current settings list whose elements can hold objects of the given type, or null. </summary>
        public static IEnumerable GetContainer(Type type)
        {
            var listType = containers.GetOrAdd(type, t => PluginManager.GetPlugins<ComponentSettings>()
                .FirstOrDefault(l => ElementTypeOf(l) is Type e && e != typeof(object) && e.IsAssignableFrom(t)));
            return listType == null ? null : (IEnumerable)ComponentSettings.GetCurrent(listType);
        }
    }

    /// <summary> A settings type that is a list of resources or listeners. </summary>
    public abstract class ComponentSettingsList<TSelf, TElem> : ComponentSettings<TSelf>, IList<TElem>, IList
        where TSelf : ComponentSettingsList<TSelf, TElem>
    {
        readonly List<TElem> items = new List<TElem>();

        public TElem this[int index] { get => items[index]; set => items[index] = value; }
        object IList.this[int index] { get => items[index]; set => items[index] = (TElem)value; }
        public int Count => items.Count;
        public bool IsReadOnly => false;
        bool IList.IsFixedSize => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => items;

        public void Add(TElem item) => items.Add(item);
        int IList.Add(object value) { items.Add((TElem)value); return items.Count - 1; }
        public void Clear() => items.Clear();
        public bool Contains(TElem item) => items.Contains(item);
        bool IList.Contains(object value) => value is TElem e && items.Contains(e);
        public void CopyTo(TElem[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public IEnumerator<TElem> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public int IndexOf(TElem item) => items.IndexOf(item);
        int IList.IndexOf(object value) => value is TElem e ? items.IndexOf(e) : -1;
        public void Insert(int index, TElem item) => items.Insert(index, item);
        void IList.Insert(int index, object value) => items.Insert(index, (TElem)value);
        public bool Remove(TElem item) => items.Remove(item);
        void IList.Remove(object value) { if (value is TElem e) items.Remove(e); }
        public void RemoveAt(int index) => items.RemoveAt(index);
    }

    [Display("Instruments", Group: "Bench")]
    [SettingsGroup("Bench", true)]
    public class InstrumentSettings : ComponentSettingsList<InstrumentSettings, IInstrument> { }

    [Display("DUTs", Group: "Bench")]
    [SettingsGroup("Bench", true)]
    public class DutSettings : ComponentSettingsList<DutSettings, IDut> { }

    [Display("Results")]
    public class ResultSettings : ComponentSettingsList<ResultSettings, IResultListener> { }
}
