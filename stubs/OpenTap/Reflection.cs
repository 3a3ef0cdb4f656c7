// Stand-in for the test engine's reflection layer (type data and member data over CLR types).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace OpenTap
{
    /// <summary> Reflection view of a type. </summary>
    public interface ITypeData
    {
        string Name { get; }
        IMemberData GetMember(string name);
        IEnumerable<IMemberData> GetMembers();
        object CreateInstance(object[] arguments);
    }

    /// <summary> Reflection view of one member (property or browsable method) of a type. </summary>
    public interface IMemberData
    {
        string Name { get; }
        IEnumerable<object> Attributes { get; }
        ITypeData TypeDescriptor { get; }
        ITypeData DeclaringType { get; }
        bool Readable { get; }
        bool Writable { get; }
        object GetValue(object owner);
        void SetValue(object owner, object value);
    }

    /// <summary> Type data of a CLR type. There is one instance per type. </summary>
    public class TypeData : ITypeData
    {
        static readonly ConcurrentDictionary<Type, TypeData> cache = new ConcurrentDictionary<Type, TypeData>();
        IMemberData[] members;

        public Type Type { get; }
        public string Name => Type.FullName;

        protected TypeData(Type type) => Type = type;

        public static TypeData FromType(Type type) => cache.GetOrAdd(type, t => new TypeData(t));

        /// <summary>
        /// This stub always gives the plain TypeData of the object's CLR type. OpenTAP asks its
        /// chain of type data providers instead, which can give a wrapper with extra members, such
        /// as a step's parameters.
        /// </summary>
        public static ITypeData GetTypeData(object obj) => FromType(obj.GetType());

        /// <summary> Public instance properties (no indexers) and the public methods marked [Browsable(true)]. </summary>
        public IEnumerable<IMemberData> GetMembers()
        {
            if (members == null)
            {
                var props = Type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .GroupBy(p => p.Name).Select(g => g.First());
                var methods = Type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.GetParameters().Length == 0 && m.GetCustomAttribute<BrowsableAttribute>()?.Browsable == true);
                members = props.Cast<MemberInfo>().Concat(methods).Select(MemberData.Create).ToArray();
            }
            return members;
        }

        public IMemberData GetMember(string name) => GetMembers().FirstOrDefault(m => m.Name == name);

        public object CreateInstance(object[] arguments) => Activator.CreateInstance(Type, arguments);

        internal IEnumerable<object> Attributes => Type.GetCustomAttributes(true);

        public override string ToString() => Name;
    }

    /// <summary> Member data of a CLR property, field or method. There is one instance per member. </summary>
    public class MemberData : IMemberData
    {
        static readonly ConcurrentDictionary<(Type, string), MemberData> cache = new ConcurrentDictionary<(Type, string), MemberData>();
        readonly MemberInfo member;
        object[] attributes;

        MemberData(MemberInfo member) => this.member = member;

        public static IMemberData Create(MemberInfo member) =>
            cache.GetOrAdd((member.DeclaringType, member.Name), _ => new MemberData(member));

        public string Name => member.Name;
        public IEnumerable<object> Attributes => attributes ??= member.GetCustomAttributes(true);
        public ITypeData DeclaringType => TypeData.FromType(member.DeclaringType);

        public ITypeData TypeDescriptor => TypeData.FromType(member switch
        {
            PropertyInfo p => p.PropertyType,
            FieldInfo f => f.FieldType,
            _ => typeof(Action)
        });

        public bool Readable => member switch
        {
            PropertyInfo p => p.GetGetMethod() != null,
            _ => true
        };

        public bool Writable => member switch
        {
            PropertyInfo p => p.GetSetMethod() != null,
            FieldInfo f => !f.IsInitOnly && !f.IsLiteral,
            _ => false
        };

        public object GetValue(object owner) => member switch
        {
            PropertyInfo p => p.GetValue(owner),
            FieldInfo f => f.GetValue(owner),
            MethodInfo m => (Action)(() => m.Invoke(owner, null)),
            _ => null
        };

        public void SetValue(object owner, object value)
        {
            if (!Writable) throw new InvalidOperationException($"Member '{Name}' is read-only.");
            if (member is PropertyInfo p) p.SetValue(owner, value);
            else ((FieldInfo)member).SetValue(owner, value);
        }

        public override string ToString() => Name;
    }

    public static class ReflectionDataExtensions
    {
        public static ITypeData GetTypeData(this Type type) => TypeData.FromType(type);

        public static T GetAttribute<T>(this Type type) => type.GetCustomAttributes(true).OfType<T>().FirstOrDefault();

        public static T GetAttribute<T>(this IMemberData member) => member.Attributes.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Type data other than TypeData gives no attributes in this stub. OpenTAP reads the
        /// Attributes of any type data.
        /// </summary>
        public static IEnumerable<T> GetAttributes<T>(this ITypeData type) =>
            type is TypeData td ? td.Attributes.OfType<T>() : Enumerable.Empty<T>();

        public static bool HasAttribute<T>(this ITypeData type) => type.GetAttributes<T>().Any();

        /// <summary> The type's Display attribute, or one named after the type. </summary>
        public static DisplayAttribute GetDisplayAttribute(this ITypeData type) =>
            type.GetAttributes<DisplayAttribute>().FirstOrDefault()
            ?? new DisplayAttribute(type is TypeData td ? td.Type.Name : type.Name);

        /// <summary> True if the type is, derives from or implements baseType; an open generic matches its constructions. </summary>
        public static bool DescendsTo(this ITypeData type, Type baseType) =>
            type is TypeData td && DescendsTo(td.Type, baseType);

        internal static bool DescendsTo(Type t, Type baseType)
        {
            if (t == null) return false;
            if (baseType.IsAssignableFrom(t)) return true;
            if (!baseType.IsGenericTypeDefinition) return false;
            if (t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == baseType)) return true;
            for (var b = t; b != null; b = b.BaseType)
                if (b.IsGenericType && b.GetGenericTypeDefinition() == baseType) return true;
            return false;
        }
    }
}
